/*
 * Represents one file entry as a directory, a name and an MD5 hash, and converts it to and from a
 * pipe-separated line "path|name|md5". Equality and hashing both work on that line form, so two
 * entries match only when all three fields match exactly, including letter case.
 */
using System;

namespace SoftUpdater.Core
{
    public class FileVersion
    {
        public string PathName;
        public string FileName;
        public string Md5;
         
        /// <summary>
        /// For example, the line "bin\x|a.dll| ab12 " gives PathName "bin/x", FileName "a.dll" and
        /// Md5 "ab12". Empty input or fewer than three fields returns null, and any fields after
        /// the third are ignored.
        /// </summary>
        public static FileVersion CreateFileVersion(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return null;
            var objs=obj.Split(new char[]{'|'});
            if (objs.Length<3) return null;
            FileVersion file=new FileVersion{
                PathName=string.IsNullOrEmpty(objs[0])?"":objs[0].Replace('\\','/').Trim(),
                FileName=objs[1].Trim(),
                Md5=objs[2].Trim()
            };
            return file;
        }
        public virtual bool Equals(FileVersion obj)
        {
            return (this != null && obj != null && obj.Md5 == this.Md5 && obj.FileName == this.FileName && obj.PathName == this.PathName);
        }
        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}", this.PathName, this.FileName, this.Md5);
        }
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
        /// <summary>
        /// Comparing the ToString text keeps this consistent with GetHashCode, so hash-based
        /// collections agree with this equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FileVersion)
                return ((FileVersion)obj).ToString() == ToString();
            return false;
        }
    }
}
