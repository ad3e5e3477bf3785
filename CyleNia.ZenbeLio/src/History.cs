using System;
using System.Collections.Generic;

namespace CyleNia.ZenbeLio
{
    public enum HistoryDisposition { New, Working, MoreAvailable, Done };

    public delegate void HistoryData(List<RowData> rows, History source);
    public delegate void HistoryStatus(History source);

    /// <summary>
    /// One alert, from the attributes of its XML:  column name to value.
    /// </summary>
    public class RowData
    {
        public readonly Dictionary<string, object> Data = new Dictionary<string, object>();
    }

    /// <summary>
    /// What to ask for.  Given to HistoryManager.GetHistory.
    /// </summary>
    public class HistoryRequest
    {
        public string Config { get; set; }
        /// <summary>
        /// null means no limit.
        /// </summary>
        public DateTime? StartTime { get; set; }
        /// <summary>
        /// null means no limit.
        /// </summary>
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// The most alerts in one page.  null means the most the library allows.
        /// </summary>
        public int? MaxCount { get; set; }
    }

    /// <summary>
    /// One request for alert history.  Start asks for a page; when the state is MoreAvailable,
    /// Start again asks for the next one.
    /// </summary>
    public interface History
    {
        string Config { get; }
        string WindowName { get; }
        IList<ColumnInfo> Columns { get; }
        HistoryDisposition HistoryDisposition { get; }
        event HistoryData HistoryData;
        event HistoryStatus HistoryStatus;
        bool CanStart();
        void Start();
        void Stop();
    }
}
