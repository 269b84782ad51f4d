/*
 * Defines the document-name placeholders and resolves them for one document at a time. A single
 * shared instance lists the options: batch name, document number, zero-padded number, page count,
 * ten index values, the export and current date and time, and a folder separator. Evaluate stores
 * one document's values in the instance fields and then runs the inherited Evaluate. OptionValue,
 * which overrides the base member, answers each tag from those fields. The lock makes storing and
 * evaluating one step, so concurrent callers cannot mix their documents' values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using GALRANIA.Common;

namespace CB_SharePoint
{
    /// <summary>
    /// The placeholders of the document name. Values are shown in braces so that Normalize can
    /// find them again; '/' separates folders.
    /// </summary>
    class EvaluateDocumentName : EvaluateText
    {
        /// <summary>
        /// The constructor is private, so this one instance is shared by the setup dialog and by
        /// evaluation.
        /// </summary>
        internal static readonly EvaluateDocumentName Instance = new EvaluateDocumentName();

        /// <summary>
        /// This sets both how many IndexValue options are offered and the 1..10 range OptionValue
        /// accepts.
        /// </summary>
        private const int MaxiIndexValues = 10;

        private readonly EvaluateOption[] m_Options;

        // The values of the document being named, set by Evaluate.
        private string m_BatchName = string.Empty;
        /// <summary>
        /// These defaults apply only until the first call to Evaluate.
        /// </summary>
        private DateTime m_ExportStart = DateTime.Now;
        private int m_DocumentNumber;
        private int m_PageCount;
        private DateTime m_Now = DateTime.Now;
        private IList<string> m_IndexFieldValues;

        private EvaluateDocumentName()
        {
            // Each option pairs a braced text, shown in the name box, with an angle-bracket tag
            // that OptionValue resolves.
            var options = new List<EvaluateOption>
            {
                new EvaluateOption("", "", "Batch name", "{BatchName}", "The name of the batch.", "<BatchName>", true),
                new EvaluateOption("Document", "", "Document number", "{DocNumber}", "The number of the document in the batch.", "<DocNumber>", true),
                new EvaluateOption("Document", "", "Document number, 8 digits", "{DocNumberWithZero[8]}", "The number of the document, padded with zeros to 8 digits.", "<DocNumberWithZero[8]>", true),
                new EvaluateOption("Document", "", "Page count", "{PageCount}", "The number of pages of the document.", "<PageCount>", true),
            };
            // This adds IndexValue1 through IndexValue10; the 1-based numbers map to value
            // positions 0 through 9.
            for (int index = 1; index <= EvaluateDocumentName.MaxiIndexValues; ++index)
                options.Add(new EvaluateOption("Index values", "", "Index value " + index, "{IndexValue" + index + "}", "The value of index field " + index + ".", "<IndexValue" + index + ">", true));
            options.Add(new EvaluateOption("Date and time", "", "Export start date", "{ExportDate}", "The date the batch export started, as yyyyMMdd.", "<ExportDate>", true));
            options.Add(new EvaluateOption("Date and time", "", "Export start time", "{ExportTime}", "The time the batch export started, as HHmmss.", "<ExportTime>", true));
            options.Add(new EvaluateOption("Date and time", "", "Current date", "{Date}", "The current date, as yyyyMMdd.", "<Date>", true));
            options.Add(new EvaluateOption("Date and time", "", "Current time", "{Time}", "The current time, as HHmmss.", "<Time>", true));
            options.Add(new EvaluateOption("", "", "", "", "", ""));
            options.Add(new EvaluateOption("", "", "Folder separator", "\\", "Starts a sub folder of the library.", "", true));
            this.m_Options = options.ToArray();
        }

        internal override string Label()
        {
            return "Document name";
        }

        internal override EvaluateOption[] Options()
        {
            return this.m_Options;
        }

        internal override Syntax SyntaxCheck()
        {
            return Syntax.UnixPath;
        }

        internal string Evaluate(string documentName, string batchName, DateTime exportStart, int documentNumber, int pageCount, DateTime now, IList<string> indexFieldValues)
        {
            // Setting the fields and evaluating happen under one lock on the shared instance, so
            // one caller's values cannot be replaced by another's mid-evaluation.
            lock (this)
            {
                this.m_BatchName = batchName;
                this.m_ExportStart = exportStart;
                this.m_DocumentNumber = documentNumber;
                this.m_PageCount = pageCount;
                this.m_Now = now;
                // The list is kept by reference and read only while this locked Evaluate runs.
                this.m_IndexFieldValues = indexFieldValues;
                return this.Evaluate(documentName);
            }
        }

        internal override string OptionValue(string tag, bool allowAllFields)
        {
            // Fixed tags are matched exactly before the patterned tags are tried. All numbers and
            // dates use the invariant culture.
            switch (tag)
            {
                case "<BatchName>":
                    return this.m_BatchName;
                case "<DocNumber>":
                    return this.m_DocumentNumber.ToString(CultureInfo.InvariantCulture);
                case "<PageCount>":
                    return this.m_PageCount.ToString(CultureInfo.InvariantCulture);
                case "<ExportDate>":
                    return this.m_ExportStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case "<ExportTime>":
                    return this.m_ExportStart.ToString("HHmmss", CultureInfo.InvariantCulture);
                case "<Date>":
                    return this.m_Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case "<Time>":
                    return this.m_Now.ToString("HHmmss", CultureInfo.InvariantCulture);
            }
            // The padding width comes from the tag: "<DocNumberWithZero[8]>" with document 42 uses
            // format "D8" and gives "00000042". A longer number is not cut: 123456789 stays as it
            // is.
            var match = Regex.Match(tag, @"^<DocNumberWithZero\[(\d+)\]>$");
            if (match.Success)
                return this.m_DocumentNumber.ToString("D" + match.Groups[1].Value, CultureInfo.InvariantCulture);
            match = Regex.Match(tag, @"^<IndexValue(\d+)>$");
            if (match.Success)
            {
                // A digit run too large for int makes int.Parse throw OverflowException.
                int number = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                // Numbers outside 1..10, such as "<IndexValue0>" or "<IndexValue11>", fall through
                // to null.
                if (1 <= number && number <= EvaluateDocumentName.MaxiIndexValues)
                    return EvaluateText.GetValue(this.m_IndexFieldValues, number - 1, allowAllFields);
            }
            // Unknown tags give null.
            return null;
        }
    }
}
