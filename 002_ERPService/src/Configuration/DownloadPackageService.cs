/*
 * Downloads one package at a time and renames it to the extension in its URL. SetUrl arms the
 * service, and Download streams the response into ReleaseFile, renames it and passes the new path
 * to OnDownloadFileCompleted. Clear forgets the URL. The _downloading flag makes
 * CanDownloadPackage false while a download runs, so a second call returns at once.
 */
using ERP.Service.Framework;
using System;
using System.IO;
using System.Net.Http;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// Downloads one package over HTTP into ReleaseFile (under ReleasePath). When the download
    /// completes, the file takes the extension of the package in the URL (e.g. .zip) and its name
    /// is handed to OnDownloadFileCompleted.
    /// </summary>
    public class DownloadPackageService : ServiceBase
    {
        private string _url;
        private bool _downloading;

        public string ReleasePath { get; set; }

        public string ReleaseFile { get; set; }

        public Action<string> OnDownloadFileCompleted { get; set; }

        public bool CanDownloadPackage
        {
            get { return !string.IsNullOrEmpty(_url) && !_downloading; }
        }

        public void SetUrl(string url)
        {
            _url = url;
            OnPropertyChanged("CanDownloadPackage");
        }

        public void Download()
        {
            if (!CanDownloadPackage) return;
            _downloading = true;
            OnPropertyChanged("CanDownloadPackage");
            string fileName = null;
            try
            {
                Directory.CreateDirectory(ReleasePath);
                // ResponseHeadersRead lets the body stream straight into the file instead of being
                // buffered in memory first.
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage response = client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    response.EnsureSuccessStatusCode();
                    using (FileStream file = File.Create(ReleaseFile))
                    {
                        response.Content.CopyToAsync(file).Wait();
                    }
                }
                // The extension comes from the URL path without its query. For example, a URL
                // ending in files/p.zip?v=2 turns ReleaseFile release.tmp into release.zip. The
                // move overwrites a file of that name left by an earlier download.
                fileName = Path.ChangeExtension(ReleaseFile, Path.GetExtension(new Uri(_url).AbsolutePath));
                File.Move(ReleaseFile, fileName, true);
            }
            catch (Exception ex)
            {
                Client.LogException(ex.ToString());
                Client.ShowMessage("Paket indirilemedi!", MessageType.Error);
                // Returning from the catch still runs the finally block, so the flag is reset, but
                // the completion callback is skipped; only a successful download reaches it.
                return;
            }
            finally
            {
                _downloading = false;
                OnPropertyChanged("CanDownloadPackage");
            }
            if (OnDownloadFileCompleted != null)
            {
                OnDownloadFileCompleted(fileName);
            }
        }

        /// <summary>
        /// Forgets the URL and removes a file that was not handed on.
        /// </summary>
        public void Clear()
        {
            if (!string.IsNullOrEmpty(ReleaseFile) && File.Exists(ReleaseFile))
            {
                File.Delete(ReleaseFile);
            }
            SetUrl(null);
        }
    }
}
