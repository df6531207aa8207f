using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace ZipOneCode.ZipProvider
{
    public class ZipHelper
    {
        /// <summary>
        /// 打包指定目录下的所有文件或指定的文件
        /// </summary>
        /// <param name="sourceFilePath">需要打包的文件或路径</param>
        /// <param name="destinationZipFilePath">打包后的文件路径</param>
        public static void CreateZip(string sourceFilePath, string destinationZipFilePath)
        {
            // A folder gets a trailing separator so the root works as a prefix for entry names; for
            // example, "C:\data" becomes "C:\data\". A single file is stored under its own name.
            if (Directory.Exists(sourceFilePath) && sourceFilePath[sourceFilePath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                sourceFilePath += System.IO.Path.DirectorySeparatorChar;
            ZipOutputStream zipStream = new ZipOutputStream(File.Create(destinationZipFilePath));
            // Compression level on SharpZipLib's 0–9 scale.
            zipStream.SetLevel(6);
            // The root is passed unchanged as rootPath so that every nested file's entry name is
            // taken relative to it.
            try
            {
                CreateZipFiles(sourceFilePath, zipStream, sourceFilePath);
                // Finish writes the archive's central directory; Close then closes the stream and
                // the file under it, also when packing fails.
                zipStream.Finish();
            }
            finally
            {
                zipStream.Close();
            }
        }

        #region 打包帮助相关函数
        private static void CreateZipFiles(string sourceFilePath, ZipOutputStream zipStream,string rootPath)
        {
            string[] filesArray = Directory.Exists(sourceFilePath) ? Directory.GetFileSystemEntries(sourceFilePath) : new string[] { sourceFilePath };
            
            foreach (string file in filesArray)
            {
                if (Directory.Exists(file))                     //如果当前是文件夹，递归
                {
                    CreateZipFiles(file, zipStream,rootPath);
                }

                else                                            //如果是文件，开始压缩
                {
                    FileStream fileStream = System.IO.File.OpenRead(file);

                    // Each file is read whole into memory, sized by its length.
                    byte[] buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, buffer.Length);
                    // With root "C:\data\", the cut falls after the root's last separator, so
                    // "C:\data\sub\a.txt" is stored as "sub\a.txt" ("sub/a.txt" under Mono).
                    string entryName = file.Substring(rootPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    ZipEntry entry = new ZipEntry(entryName);

                    entry.DateTime = DateTime.Now;
                    entry.Size = fileStream.Length;
                    fileStream.Close();
 
                    zipStream.PutNextEntry(entry);
                    zipStream.Write(buffer, 0, buffer.Length);
                }

            }
        }
        #endregion
    }
}
