/*
 * Holds the settings for one back-test request and copies them into or out of an ODDSMAKER_REQUEST
 * child node through the CyleNia.XML helpers. Save and Load use the same property names, and Load
 * gives a default for every one of them, so a node missing some settings still yields a full
 * request. XmlMode and ShowDebugInfo are not part of the stored form and keep whatever value they
 * already had when Load runs.
 */
using System;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class OddsMakerRequest
    {

        public OddsMakerRequest() 
        {
        }

        public bool XmlMode { get; set; }
        public bool SuccessDirectionUp { get; set; }
        public bool SuccessTypePercent { get; set; }
        /// <summary>
        /// In points.
        /// </summary>
        public double SuccessMinMove { get; set; }
        public int EntryTimeStart { get; set; }
        public int EntryTimeEnd { get; set; }
        public TimeoutType TimeoutType { get; set; }
        public int BeforeCloseMinutes { get; set; }
        public int TimeoutMinutes { get; set; }
        public int AtOpenDays { get; set; }
        public int AtCloseDays { get; set; }
        public int DaysOfTest { get; set; }
        public int SkipDays { get; set; }
        /// <summary>
        /// In points.  null means none.
        /// </summary>
        public double? ProfitTarget { get; set; }
        /// <summary>
        /// In points.  null means none.
        /// </summary>
        public double? StopLoss { get; set; }
        public bool StopLossWiggle { get; set;}
        /// <summary>
        /// null means none.
        /// </summary>
        public string EntryCondition { get; set; }
        public ExitConditionType ExitConditionType { get; set; }
        public double ExitConditionTrailingStop { get; set; }
        /// <summary>
        /// null means none.
        /// </summary>
        public string ExitConditionAlert { get; set; }
        /// <summary>
        /// Make this easier to understand for the user and
        /// easier to work with.
        /// </summary>
        public SelectedLocation Location { get; set; }
        /// <summary>
        /// Unlike the other settings this is a public field; it is marked obsolete, and neither
        /// Save nor Load touches it.
        /// </summary>
        [Obsolete]
        public bool ShowDebugInfo;
        public bool RequestCsvFile { get; set; }
        public OddsMakerColumnConfiguration ColumnConfig { get; set; }

        /// <summary>
        /// Creates a new ODDSMAKER_REQUEST child under description on each call and writes every
        /// stored setting, with enums passed straight to SetProperty. Any exception thrown while
        /// writing is caught and dropped, so the caller is not told when only some properties were
        /// written.
        /// </summary>
        public void Save(System.Xml.XmlNode description)
        {
            try
            {
                XmlNode me = description.NewNode("ODDSMAKER_REQUEST");
                me.SetProperty("SUCCESS_DIRECTION_UP", SuccessDirectionUp);
                me.SetProperty("SUCCESS_TYPE_PERCENT", SuccessTypePercent);
                me.SetProperty("SUCCESS_MIN_MOVE", SuccessMinMove);
                me.SetProperty("ENTRY_TIME_START", EntryTimeStart);
                me.SetProperty("ENTRY_TIME_END", EntryTimeEnd);
                me.SetProperty("TIMEOUT_TYPE", TimeoutType);
                me.SetProperty("BEFORE_CLOSE_MINUTES", BeforeCloseMinutes);
                me.SetProperty("TIMEOUT_MINUTES", TimeoutMinutes);
                me.SetProperty("AT_OPEN_DAYS", AtOpenDays);
                me.SetProperty("AT_CLOSE_DAYS", AtCloseDays);
                me.SetProperty("DAYS_OF_TEST", DaysOfTest);
                me.SetProperty("SKIP_DAYS", SkipDays);
                if (ProfitTarget != null)
                    me.SetProperty("PROFIT_TARGET", ProfitTarget.Value);
                if (StopLoss != null)
                    me.SetProperty("STOP_LOSS", StopLoss.Value);
                me.SetProperty("STOP_LOSS_WIGGLE", StopLossWiggle);
                // EntryCondition and ExitConditionAlert are passed even when null, and Load's
                // default for a missing value is an empty string, not the null their property
                // comments give for none.
                me.SetProperty("ENTRY_CONDITION", EntryCondition);
                me.SetProperty("EXIT_CONDITION_TYPE", ExitConditionType);
                me.SetProperty("EXIT_CONDITION_TRAILING_STOP", ExitConditionTrailingStop);
                me.SetProperty("EXIT_CONDITION_ALERT", ExitConditionAlert);
                me.SetProperty("LOCATION", Location);
                me.SetProperty("REQUEST_CSV_FILE", RequestCsvFile);
                me.SetProperty("COLUMN_CONFIG", ColumnConfig);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Reads the ODDSMAKER_REQUEST child of source, the same name Save creates, and overwrites
        /// each stored setting. The second argument of each call is the value used when the
        /// property is absent, so an empty node yields, for example, EntryTimeEnd 30,
        /// SuccessMinMove 0.01, TimeoutType MinutesAfterEntry and RequestCsvFile true.
        /// </summary>
        public void Load(System.Xml.XmlNode source)
        {
            XmlNode me = source.Node("ODDSMAKER_REQUEST");
            SuccessDirectionUp = me.Property("SUCCESS_DIRECTION_UP", true);
            SuccessTypePercent = me.Property("SUCCESS_TYPE_PERCENT", false);
            SuccessMinMove = me.Property("SUCCESS_MIN_MOVE", 0.01);
            EntryTimeStart = me.Property("ENTRY_TIME_START", 0);
            EntryTimeEnd = me.Property("ENTRY_TIME_END", 30);
            TimeoutType = me.PropertyEnum("TIMEOUT_TYPE", TimeoutType.MinutesAfterEntry);
            BeforeCloseMinutes = me.Property("BEFORE_CLOSE_MINUTES", 1);
            TimeoutMinutes = me.Property("TIMEOUT_MINUTES", 1);
            AtOpenDays = me.Property("AT_OPEN_DAYS", 1);
            AtCloseDays = me.Property("AT_CLOSE_DAYS", 1);
            DaysOfTest = me.Property("DAYS_OF_TEST", 1);
            SkipDays = me.Property("SKIP_DAYS", 1);
            // Save leaves out a PROFIT_TARGET or STOP_LOSS of none, so an absent one is null.
            ProfitTarget = null == me.Property("PROFIT_TARGET", null) ? (double?)null : me.Property("PROFIT_TARGET", 0.0);
            // Both nullable values are read twice: first with a null default to test whether the
            // property exists, then again as a double with 0.0 as the default.
            StopLoss = null == me.Property("STOP_LOSS", null) ? (double?)null : me.Property("STOP_LOSS", 0.0);
            StopLossWiggle = me.Property("STOP_LOSS_WIGGLE", false);
            EntryCondition = me.Property("ENTRY_CONDITION", "");
            ExitConditionType = me.PropertyEnum("EXIT_CONDITION_TYPE", ExitConditionType.None);
            ExitConditionTrailingStop = me.Property("EXIT_CONDITION_TRAILING_STOP", 1.0);
            ExitConditionAlert = me.Property("EXIT_CONDITION_ALERT", "");
            Location = me.PropertyEnum("LOCATION", SelectedLocation.US);
            RequestCsvFile = me.Property("REQUEST_CSV_FILE", true);
            ColumnConfig = me.PropertyEnum("COLUMN_CONFIG", OddsMakerColumnConfiguration.Strategy);
        }        
    }
}
