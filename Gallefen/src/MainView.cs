/*
 * Runs an update on a background thread while this borderless form shows progress text. The thread
 * waits for the parent process to exit, downloads every entry of the release's "files" array to a
 * temp file, then copies the temp files over their targets: ".exe" targets first, the rest second.
 * Closing the form while the worker runs only cancels the shared token and keeps the form open.
 * The worker always ends by storing any exception in Program._error, clearing _thread and closing
 * the form on the UI thread.
 */
namespace Gallefen
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Threading;
    using System.Windows.Forms;

    internal partial class MainView : Form
    {
        /// <summary>
        /// 线程
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// 撤消令牌
        /// </summary>
        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// 主窗口
        /// </summary>
        public MainView()
        {
            InitializeComponent();
            // One token source serves the whole run, so a close request interrupts the waits in
            // Waiting and the HTTP request in DownloadFile.
            _tokenSource = new CancellationTokenSource();
            Text = Program._release.Get<string>("app_text") ?? "更新";
        }

        /// <summary>
        /// 设置消息
        /// </summary>
        /// <param name="message"></param>
        protected void SetMessage(string message)
        {
            if (InvokeRequired)
            {
                // On the UI thread InvokeRequired is false, so the re-entered call only sets the
                // label. Logging happens only on this worker path, so messages set from the UI
                // thread are not logged.
                this.Invoke(new Action<string>(SetMessage), message);
                Program.WriteLog(message);
                return;
            }
            label1.Text = message;
        }

        /// <summary>
        /// 加载后
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // As a background thread it does not keep the process alive once the form's message
            // loop ends.
            _thread = new Thread(Updating) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// 窗口关闭时
        /// </summary>
        /// <param name="e"></param>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // A non-null _thread means the worker has not finished, because the worker nulls it
            // just before calling Close. Cancelling here keeps the form open until the worker sees
            // the token, fails and closes the form itself. A second close attempt does not cancel
            // the token again.
            if (_thread != null)
            {
                if (!_tokenSource.IsCancellationRequested)
                {
                    _tokenSource.Cancel();
                }
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void Updating()
        {
            try
            {
                // 等父进程退出，超时则结束父进程
                try
                {
                    // Polls about once a second against a six-second deadline. For example, a
                    // parent that exits at 2.5 s ends the loop after the third wait; one still
                    // running after about 6 s is killed.
                    int pid = ProcessUtility.GetParentProcessId();
                    if (pid > 0)
                    {
                        DateTime end = DateTime.Now.AddSeconds(6);
                        Process parent = Process.GetProcessById(pid);
                        while (!parent.HasExited && end > DateTime.Now)
                        {
                            Waiting(_tokenSource.Token, 1000); // 等1秒
                        }
                        if (!parent.HasExited)
                        {
                            parent.Kill();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation thrown by Waiting also lands here and is only logged, so
                    // execution goes on to the downloads, and DownloadFile then throws at its
                    // first line.
                    Program.WriteLog("关父进程：" + ex.Message); // 使失败不影响后续处理
                }

                var files = Program._release.Get<JsonArray>("files");
                // 下载
                foreach (JsonObject file in files)
                {
                    string downloadUrl = file.Get<string>("download_url");
                    string toFile = file.Get<string>("to_file");
                    SetMessage("下载文件：" + Path.GetFileName(toFile));
                    // The temp path is stored back into the same JsonObject so the replace loops
                    // can find it. Every download completes before any target is touched, so a
                    // failed download leaves all targets unchanged.
                    file.Set("temp_file", DownloadFile(downloadUrl));
                }
                // 替换exe文件，以免防火墙授权失效
                foreach (JsonObject file in files)
                {
                    string toFile = file.Get<string>("to_file");
                    string temp_file = file.Get<string>("temp_file");
                    // EndsWith here is case-sensitive, so a target ending in ".EXE" is handled in
                    // the second pass.
                    if (toFile.EndsWith(".exe"))
                    {
                        SetMessage("替换文件：" + Path.GetFileName(toFile));
                        ReplaceFile(temp_file, toFile);
                    }
                }
                // 替换其它文件
                foreach (JsonObject file in files)
                {
                    string toFile = file.Get<string>("to_file");
                    string temp_file = file.Get<string>("temp_file");
                    if (!toFile.EndsWith(".exe"))
                    {
                        SetMessage("替换文件：" + Path.GetFileName(toFile));
                        ReplaceFile(temp_file, toFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Program._error = ex;
            }
            // Runs after both success and failure; Invoke blocks until the UI thread has cleared
            // _thread, so OnFormClosing lets this Close through.
            Invoke(new Action(() =>
            {
                _thread = null;
                Close();
            }));
        }

        /// <summary>
        /// 下载文件，返回下载的文件名
        /// </summary>
        /// <param name="downloadUrl">下载文件地址</param>
        /// <returns></returns>
        private string DownloadFile(string downloadUrl)
        {
            // Checked before a temp file is created, so a cancelled run leaves no new temp file.
            _tokenSource.Token.ThrowIfCancellationRequested();

            // GetTempFileName creates an empty file; if the request then fails, that file stays
            // behind and the exception propagates to Updating.
            string tempFile = Path.GetTempFileName();
            // The proxy is disabled, so requests go direct. ResponseHeadersRead lets the body be
            // streamed to disk in 1 KB chunks, and .Result blocks this worker thread, never the UI
            // thread.
            using (HttpClient httpClient = new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false }))
            using (FileStream fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite))
            using (Stream stream = httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, _tokenSource.Token).Result.EnsureSuccessStatusCode().Content.ReadAsStreamAsync().Result)
            {
                int length = 0;
                byte[] buffer = new byte[1024];
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, length);
                }
            }
            return tempFile;
        }

        /// <summary>
        /// 替换文件
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        private void ReplaceFile(string sourceFileName, string destFileName)
        {
            if (!Directory.Exists(Path.GetDirectoryName(sourceFileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sourceFileName));
            }
            if (!Directory.Exists(Path.GetDirectoryName(destFileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destFileName));
            }
            // A failed copy is retried once after 3 seconds. A second failure propagates, stopping
            // all remaining replacements, and the temp file is then not deleted.
            try
            {
                File.Copy(sourceFileName, destFileName, true);
            }
            catch
            {
                Waiting(_tokenSource.Token, 3000); // 等3秒
                File.Copy(sourceFileName, destFileName, true);
            }
            File.Delete(sourceFileName);
        }

        /// <summary>
        /// 忙碌
        /// </summary>
        /// <param name="millisecondsTimeout"></param>
        private static void Waiting(CancellationToken token, int millisecondsTimeout)
        {
            // Sleeping in 10 ms slices lets a cancellation be noticed within about 10 ms instead
            // of after the whole timeout, and it surfaces as OperationCanceledException.
            DateTime end = DateTime.Now.AddMilliseconds(millisecondsTimeout);
            while (DateTime.Now < end)
            {
                token.ThrowIfCancellationRequested();
                Thread.Sleep(10);
            }
        }
    }

    partial class MainView
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // label1
            // 
            label1.BackColor = System.Drawing.SystemColors.Control;
            label1.Dock = System.Windows.Forms.DockStyle.Fill;
            label1.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 134);
            label1.Location = new System.Drawing.Point(5, 5);
            label1.Margin = new System.Windows.Forms.Padding(0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(335, 123);
            label1.TabIndex = 1;
            label1.Text = "...";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MainView
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(1, 184, 103);
            ClientSize = new System.Drawing.Size(345, 133);
            Controls.Add(label1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Margin = new System.Windows.Forms.Padding(5);
            Name = "MainView";
            Padding = new System.Windows.Forms.Padding(5);
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "更新";
            ResumeLayout(false);
        }
        private System.Windows.Forms.Label label1;
    }
}
