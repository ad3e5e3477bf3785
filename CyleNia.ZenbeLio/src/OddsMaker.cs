/*
 * Declares one back-test as an interface, with the enums that describe its request and state and
 * the delegate types for its events. Every delegate carries the OddsMaker that raised it, so one
 * handler can serve several tests and tell them apart.
 */
using System.Xml;

namespace CyleNia.ZenbeLio
{
    public enum OddsMakerDisposition { NotStarted, Working, Done };
    public enum TimeoutType { Close, FutureClose, MinutesAfterEntry, Open };
    public enum ExitConditionType { None, Alert, TrailingPercent, TrailingBars };
    public enum SelectedLocation { US, Canada };
    public enum OddsMakerColumnConfiguration { Strategy };

    public delegate void OddsMakerProgress(string text, OddsMaker source);
    public delegate void OddsMakerProgressXml(XmlNode message, OddsMaker source);
    public delegate void OddsMakerDebug(string text, OddsMaker source);
    public delegate void OddsMakerCSV(string csv, OddsMaker source);
    public delegate void OddsMakerStatus(OddsMaker source);

    /// <summary>
    /// One back-test.  Get it from OddsMakerManager.GetOddsMaker, then Start it.
    /// </summary>
    public interface OddsMaker
    {
        OddsMakerDisposition OddsMakerDisposition { get; }
        string DebugData { get; }
        string ProgressData { get; }
        event OddsMakerProgress OddsMakerProgress;
        event OddsMakerProgressXml OddsMakerProgressXml;
        event OddsMakerDebug OddsMakerDebug;
        event OddsMakerCSV OddsMakerCSV;
        /// <summary>
        /// OddsMakerStatus passes only the source, so a handler reads OddsMakerDisposition or the
        /// data properties from that object.
        /// </summary>
        event OddsMakerStatus OddsMakerStatus;
        bool CanStart();
        void Start();
        void Stop();
    }
}
