/*
 * Extends LauncherProcess for the windowed launcher. It reports each step to the UI, holds the
 * shared process lock for a whole run and logs each file download with its outcome. It can also
 * skip pageset downloads through LauncherProcessUIOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JoinInLauncher2.Common;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Utilities;

namespace JoinInLauncher2
{
    public class LauncherProcessUI : LauncherProcess
    {
        private readonly IDownloadLogger downloadLogger;
        private readonly IProcessLock processLock;
        private readonly IUiUpdater uiUpdater;
        /// <summary>
        /// Decides whether pagesets are fetched when some already exist locally.
        /// </summary>
        private readonly LauncherProcessUIOptions options;

        public LauncherProcessUI(IAppConfig appConfig, IChecksumValidator checksumValidator, IFileDownloader fileDownloader, IFileEnvironment fileEnvironment, IFileIO fileIo, IHttpCaller httpCaller, IDownloadLogger downloadLogger, IProcessLock processLock, IUiUpdater uiUpdater, LauncherProcessUIOptions? options = null)
            : base(appConfig, checksumValidator, fileDownloader, fileEnvironment, fileIo, httpCaller)
        {
            this.downloadLogger = downloadLogger;
            this.processLock = processLock;
            this.uiUpdater = uiUpdater;
            // Without options, the defaults make DownloadPagesets true, so pagesets are always
            // downloaded.
            this.options = options ?? new LauncherProcessUIOptions();
        }
        
        public override void RunProcess()
        {
            // Tracks whether this call acquired the lock, so the finally block never releases a
            // lock held by another process.
            var lockedByMe = false;
            try
            {
                uiUpdater.UpdateMessageBox("Preparing for updates");
                if (!processLock.Lock())
                {
                    // If another holder has the lock, the run is skipped entirely and no updates
                    // happen.
                    return;
                }

                lockedByMe = true;
                // Exceptions from any base step land in the catch below, so a failed update never
                // reaches the worker thread's caller.
                base.RunProcess();
            }
            catch (Exception)
            {
                //suppress error on ui thread
            }
            finally
            {
                if (lockedByMe)
                {
                    processLock.Release();
                }
            }
        }

        public override ConfigRecord GetLocalConfigRecord()
        {
            return base.GetLocalConfigRecord();
        }

        public override IEnumerable<string> DownloadPagesets(ConfigRecord serverRecord, ConfigRecord localRecord)
        {
            // An empty local pageset list forces a download even when the options say not to.
            var noLocalPagesetsExist = !localRecord.Pagesets.Any();
            
            // Example: with DownloadPagesets false and three local pagesets, an empty array is
            // returned; with zero local pagesets, the base download runs.
            return options.DownloadPagesets || noLocalPagesetsExist ? base.DownloadPagesets(serverRecord, localRecord) : Array.Empty<string>();
        }

        public override bool DownloadSingleFile(Common.DataModels.TrackedFile serverFileRecord, Common.DataModels.TrackedFile localFileRecord)
        {
            uiUpdater.UpdateMessageBox("Downloading " + serverFileRecord.Name);
            var success = base.DownloadSingleFile(serverFileRecord, localFileRecord);
            // Logging happens after the base call so the logged result matches the returned
            // success flag.
            downloadLogger.LogDownload(serverFileRecord.Name, success);
            return success;
        }

        public override bool DownloadZipFile(Common.DataModels.TrackedFile serverFileRecord, Common.DataModels.TrackedFile localFileRecord)
        {
            uiUpdater.UpdateMessageBox("Downloading " + serverFileRecord.Name);
            var success = base.DownloadZipFile(serverFileRecord, localFileRecord);
            downloadLogger.LogDownload(serverFileRecord.Name, success);
            return success;
        }
    }
}
