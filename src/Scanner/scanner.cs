/*
 * Walks a directory tree and passes each file to a native scanning engine through P/Invoke,
 * recording the files that engine flags. For every file in a folder, ScanBegin counts the file and
 * scans it. It reads the result, class name and risk level from the scan-info handle, then frees
 * that handle. Flagged files are added to a ListView and to the engine's log manager, and the
 * running counts come back through ref parameters. Subfolders are handled by recursive calls that
 * share the same engine, counters, list view and status label.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace Scanner
{
    class Scanner
    {
        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ws_create_engine();

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ws_free_engine(IntPtr engine);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ws_get_log_man(IntPtr engine);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ws_log_inc_file_cnt(IntPtr log_man);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ws_log_inc_hit_cnt(IntPtr log_man);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ws_log_make_threat(string file_path, string class_name);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ws_log_add_threat(IntPtr log_man, IntPtr threat);

        /// <summary>
        /// The path is passed as the zero-terminated UTF-8 bytes built by ToUTF8, and the returned
        /// handle is released with ws_free_scan_info.
        /// </summary>
        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ws_scan_file(IntPtr engine, byte[] dir_path);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ws_free_scan_info(IntPtr engine, IntPtr scan_info);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ws_get_scan_result(IntPtr scan_info);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ws_get_class_name(IntPtr scan_info);

        [DllImport("wscan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ws_get_risk_level(IntPtr scan_info);


        /// <summary>
        /// The native scanner takes the path as zero-terminated UTF-8 bytes. The string and its
        /// terminating zero are first encoded as UTF-16, then converted from UTF-16 to UTF-8.
        /// </summary>
        private static byte[] ToUTF8(string str)
        {
            byte[] utf16 = Encoding.Unicode.GetBytes(str + "\0");                       
            // For "C:\a", the UTF-16 form with its terminator takes 10 bytes and the UTF-8 result
            // takes 5, ending in a zero byte.
            return Encoding.Convert(Encoding.Unicode, Encoding.UTF8, utf16);
        }

        private static void AddtoReport(string file_name, int risk_level, string class_name, long file_size, string last_write_time, ListView report_view)
        {
            ListViewItem item = new ListViewItem(file_name);
            item.SubItems.Add(risk_level.ToString());
            item.SubItems.Add(class_name);
            item.SubItems.Add(file_size.ToString());
            item.SubItems.Add(last_write_time.ToString());
            // A risk level of 3 turns the whole row red. Per-subitem colours only show once
            // UseItemStyleForSubItems is false.
            if (3 == risk_level)
            {
                item.UseItemStyleForSubItems = false;
                for (int i = 0; i < item.SubItems.Count; i++)
                {
                    item.SubItems[i].ForeColor = Color.Red;
                }
                item.ForeColor = Color.Red;
            }
            report_view.Items.Add(item);
        }

        /// <summary>
        /// Always returns 0. file_cnt and hit_cnt receive the values the log manager returns after
        /// each increment, so they keep rising across the recursive calls for subfolders.
        /// </summary>
        public static int ScanBegin(IntPtr engine, string dir_path, ref int file_cnt, ref int hit_cnt, ListView report_view, Label status)
        {
            try
            {
                DirectoryInfo folder = null;
                IntPtr log_man      = IntPtr.Zero;
                int scan_result     = 0;
                int risk_level      = 0;
                IntPtr scan_info    = IntPtr.Zero;
                IntPtr h_class_name = IntPtr.Zero;
                string class_name   = null;
                string last_write   = null;
                long file_size      = 0;

                byte[] file_name    = null;

                folder  = new DirectoryInfo(dir_path);
                log_man = ws_get_log_man(engine);
               
                // GetFiles lists only this folder's own files, and subfolders are visited after
                // all of them.
                foreach (FileInfo file in folder.GetFiles())
                {
                    file_cnt = ws_log_inc_file_cnt(log_man);
                    Console.WriteLine(file.FullName);

                    file_name = ToUTF8(file.FullName);

                    scan_info       = ws_scan_file(engine, file_name);
                    scan_result     = ws_get_scan_result(scan_info);
                    h_class_name    = ws_get_class_name(scan_info);
                    // A null class-name pointer becomes an empty string, so the report row and the
                    // threat entry still get a value.
                    if (h_class_name != IntPtr.Zero)
                    {
                        class_name = Marshal.PtrToStringAnsi(h_class_name);
                    }
                    else
                    {
                        class_name = "";
                    }
                    risk_level = ws_get_risk_level(scan_info);
                    last_write = file.LastWriteTime.ToString("yyyy-MM-dd");
                    file_size  = file.Length;

                    // Only results 1 and 2 count as hits. Every other result just has its scan
                    // info freed.
                    if (1 == scan_result || 2 == scan_result)
                    {
                        AddtoReport(file.FullName, risk_level, class_name, file_size, last_write, report_view);
                        hit_cnt = ws_log_inc_hit_cnt(log_man);
                        ws_log_add_threat(log_man, ws_log_make_threat(file.FullName, class_name));
                        // class_name was already copied into a managed string by PtrToStringAnsi,
                        // so freeing the scan info here leaves it intact.
                        ws_free_scan_info(engine, scan_info);                       
                    }
                    else
                    {
                        ws_free_scan_info(engine, scan_info);
                    }
                    
                    // The label is refreshed after every file, so it shows the totals across the
                    // whole tree so far.
                    status.Text = "扫描统计：扫描文件 " + file_cnt.ToString() + "     可疑文件 " + hit_cnt.ToString();                   
                }
                
                foreach (DirectoryInfo folder_sub in folder.GetDirectories())
                {
                    // Each subfolder call catches its own exceptions, so an error there abandons
                    // only that subtree and this loop moves on to the next subfolder.
                    ScanBegin(engine, folder_sub.FullName, ref file_cnt, ref hit_cnt, report_view, status);
                }
            }
            catch (Exception ex)
            {
                // 处理线程结束异常
                if (!(ex is ThreadAbortException) && !(ex is UnauthorizedAccessException))
                {
                    // An exception that is neither a thread abort nor access denial stops the rest
                    // of this folder, including its unvisited subfolders, and shows its message.
                    MessageBox.Show("扫描出错: " + ex.Message);
                }
            }
            
            return 0;
        }
    }
}
