/*
 * Opens a fresh UTF-8 writer on a file, creating its folder and pruning the folder so at most nine
 * existing files remain before the new one is created.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace CommonTool
{
    public class FileHelper
    {

        public static StreamWriter CreatWriter(FileInfo fi, out FileStream fs)
        {

            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            FileInfo[] files = fi.Directory.GetFiles();
            // Deletes the first Length minus 9 entries in GetFiles order: with 12 files, indexes 0
            // to 2 go. The caller owns and must close both fs and the returned writer.
            if (files.Length > 9)
            {
                for (int i = 0; i < files.Length - 9; i++)
                {
                    File.Delete(files[i].FullName);
                }
            }
            // Create truncates, so an existing file of the same name starts empty.
            fs = new FileStream(fi.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            Debug.Log("创建文件" + fi.Name);
            var writer = new StreamWriter(fs, Encoding.UTF8);
            writer.Flush();
            return writer;
        }
        public static StreamWriter CreatWriter(string filename, out FileStream fs)
        {
            return CreatWriter(new FileInfo(filename), out fs);
        }
    }
}
