/*
 * A shared cleaner for the temporary folder. Every three minutes a timer pass deletes the
 * subfolders of TempPath named by ViewStatuses keys whose status is null or more than ten minutes
 * old, and removes those keys. The handler stops the timer while a pass runs and starts it again
 * only if StopTempClearTimer was not called in the meantime. TempPath and ViewStatuses must be set
 * before the timer is started. TempFolderClear empties the whole folder at once.
 */
using System;
using System.Linq;
using System.IO;
using System.Timers;
using CALVATIA.DSP.Entities;
using System.Collections.Concurrent;

namespace DICOMHost
{
    public class TempCleaner
    {
        public string TempPath { get; set; }

        /// <summary>
        /// Each key is the name of a subfolder under TempPath; an entry is removed when its folder
        /// is cleaned up.
        /// </summary>
        public ConcurrentDictionary<string, ViewStatus> ViewStatuses { get; set; }


        /// <summary>
        /// Geçici klasör temizlemek için kullanılan timer
        /// </summary>
        private Timer TempClearTimer { get; }
        public bool TempClearTimerRunning { get; private set; }

        /// <summary>
        /// The constructor is protected, so outside code uses the static Instance; the timer is set
        /// up here but only starts in StartTempClearTimer.
        /// </summary>
        protected TempCleaner()
        {
            TempClearTimer = new Timer();
            TempClearTimer.Elapsed += Timer_Elapsed;
            TempClearTimer.Interval = 180000; //3 dk
        }


        #region Delete Temp
        public void StartTempClearTimer()
        {
            // The flag, not Enabled, records whether cleaning is on, because Enabled is false
            // while a pass is running.
            if (TempClearTimerRunning)
                return;

            if (!TempClearTimer.Enabled)
                TempClearTimer.Start();
            TempClearTimerRunning = true;
        }
        /// <summary>
        /// Geçici klasörü temizlemeye çalışır.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps a slow pass from overlapping the next tick.
            TempClearTimer.Stop();
            DeleteTempViews();
            if (TempClearTimerRunning)
                TempClearTimer.Start();
        }
        public void StopTempClearTimer()
        {
            if (!TempClearTimerRunning)
                return;

            TempClearTimer.Stop();
            TempClearTimerRunning = false;
        }
        private void DeleteTempViews()
        {
            try
            {
                if (!Directory.Exists(TempPath))
                    return;

                // Iterates over a snapshot, so entries can be removed inside the loop.
                foreach (var item in ViewStatuses.ToArray())
                {
                    // A status stamped 12:00 expires once the clock is past 12:10; a null status
                    // counts as expired at once.
                    if (item.Value == null)
                        DeleteTempView(item.Key, TempPath);
                    else if (item.Value.Timestamp.AddMinutes(10) < DateTime.Now)
                        DeleteTempView(item.Key, TempPath);
                }
            }
            catch (Exception)
            { }
        }
        private void DeleteTempView(String key, String temp)
        {
            try
            {
                if (String.IsNullOrEmpty(key))
                    return;

                ViewStatus status = null;
                // The entry is removed before the folder is deleted, so if the delete fails the
                // folder stays on disk but is no longer tracked.
                ViewStatuses.TryRemove(key, out status);

                var dir = new DirectoryInfo(Path.Combine(temp, key));
                if (dir.Exists)
                    dir.Delete(true);
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Draws random names until it finds one that does not yet exist under parent.
        /// </summary>
        private String GetRandomPath(String parent)
        {
            var path = Path.Combine(parent, Path.GetRandomFileName());
            if (Directory.Exists(path))
                return GetRandomPath(parent);
            else
                return path;
        }
        public void TempFolderClear()
        {
            var temp = new DirectoryInfo(TempPath);

            if (temp.Exists)
            {
                // The old folder is first moved to a random sibling name and an empty TempPath is
                // created, so TempPath is empty at once even if deleting the old contents fails.
                var newdir = GetRandomPath(Path.GetDirectoryName(temp.FullName));
                temp.MoveTo(newdir);
                Directory.CreateDirectory(TempPath);
                // After MoveTo, temp refers to the moved folder, so this deletes the old contents
                // at their new location.
                if (temp.Exists)
                {
                    try
                    {
                        temp.Delete(true);
                    }
                    catch (Exception)
                    { }
                }
            }
            else
                temp.Create();
        }
        #endregion

        #region Singleton
        public static readonly TempCleaner Instance = new TempCleaner();
        #endregion
    }
}
