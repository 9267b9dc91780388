using System;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Defines the diagnostics data structure.
    /// </summary>
    /// 
    public class DiagnosticsEntry
    {
        private string tag;
        private String[] values;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tag">Diagnostic data tag</param>
        /// <param name="values">Diagnostic data values</param>
        ///
        public DiagnosticsEntry (string tag, string[] values)
        {
            this.tag = tag;
            // The caller's array is kept by reference, so later changes to its elements show
            // through Values and Value.
            this.values = values;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tag">Diagnostic data tag</param>
        /// <param name="value">Diagnostic data</param>
        ///
        public DiagnosticsEntry (string tag, string value)
        {
            this.tag = tag;
            // A single value is wrapped in a one-element array so Value and Values behave as with
            // the array constructor.
            values = new string[1];
            values[0] = value;
        }

        /// <summary>
        /// Gets the name of the diagnostic data tag.
        /// </summary>
        public string Tag
        {
            get { return tag; }
        }

        /// <summary>
        /// Gets the diagnostic data values.
        /// </summary>
        public String[] Values
        {
            // Clone makes a shallow copy, so callers can replace items in their copy without
            // changing this entry's array.
            get { return (String[])values.Clone(); }
        }

        /// <summary>
        /// Gets the diagnostic data value.
        /// </summary>
        public string Value
        {
            // This is the first element only; an empty array throws IndexOutOfRangeException here.
            get { return values[0]; }
        }
    }

    /// <summary>
    /// Defines the MIB MME LM wire statistics structure.
    /// </summary>
    /// 
    public class MMeWireStatistics
    {
        private DiagnosticsEntry[] data;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="entries">Wire statistics data entries</param>
        /// 
        public MMeWireStatistics (DiagnosticsEntry[] entries)
        {
            data = entries;
        }

        /// <summary>
        /// Gets the MIB MME LM wire statistics data entries.
        /// </summary>
        public DiagnosticsEntry[] DataEntries
        {
            get { return data; }
        }
    }
}
