/*
 * Holds a list of FileVersion entries, writes them to a text file, and compares two lists by
 * membership. The List property exposes the underlying list, and callers add entries through it
 * directly. Save keeps the order of the entries, but Equals ignores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace SoftUpdater.Core
{
    //文件列表
    public class FileVersionList
    {
        protected List<FileVersion> list = new List<FileVersion>();


        public FileVersionList()
        { }

        //文件列表
        public List<FileVersion> List
        {
            get
            {
                return list;
            }
        }
       
        //清空文件列表
        public void Clear()
        {
            list.Clear();
        }

        //保存列表
        public void Save(string filePath)
        {
            var stringBuilder = new StringBuilder();
            foreach (FileVersion item in this.List)
            {
                stringBuilder.Append(item.ToString()).Append("\r\n");
            }
            
            File.WriteAllText(filePath, stringBuilder.ToString());
        }
        /// <summary>
        /// Lists are equal when their counts match and every entry of obj is found here. Duplicates
        /// are not counted, so this list [A,B] equals an argument [A,A].
        /// </summary>
        public virtual bool Equals(FileVersionList obj)
        {
            if (!(this != null && obj != null && obj.list != null && this.List.Count == obj.List.Count)) return false;

            bool isEquals = true;
            foreach (var item in obj.List)
            {
                if (!Contains(item))
                {
                    isEquals = false;
                    break;
                }
            }
            return isEquals;
        }

        /// <summary>
        /// Does a linear scan using FileVersion.Equals(FileVersion), so each lookup is O(n) and
        /// Equals is O(n²). A null argument never matches.
        /// </summary>
        public bool Contains(FileVersion file)
        {
            if (file == null) return false;
            bool isContains = false;
            foreach (var item in list)
            {
                if (item.Equals(file))
                {
                    isContains = true;
                    break;
                }
            }
            return isContains;
        }
    }
}
