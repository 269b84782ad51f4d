// Stand-in for the scanning host's SDK (Kofax.Eclipse.Base 3.2): interfaces only, with the
// members that the connector and the example host call. The host program implements them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("3.2.0.0")]

namespace Kofax.Eclipse.Base
{
    public enum ReleaseMode { RELMODE_SINGLEPAGE, RELMODE_MULTIPAGE }

    public enum ReleaseResult { RELRESULT_SUCCEEDED, RELRESULT_FAILED }

    public interface IIndexField
    {
        string Label { get; }
    }

    public interface IPage
    {
        /// <summary>A new image of the page, which the caller disposes.</summary>
        Image GetImage();
    }

    public interface IDocument
    {
        int Number { get; }
        int PageCount { get; }
        /// <summary>Pages are numbered from 0.</summary>
        IPage GetPage(int index);
        int IndexDataCount { get; }
        string GetIndexDataValue(int index);
        /// <summary>Null when the document has no field with that label.</summary>
        string GetIndexDataValue(string label);
    }

    public interface IBatch
    {
        string Name { get; }
        int DocumentCount { get; }
        /// <summary>Documents are numbered from 0.</summary>
        IDocument GetDocument(int index);
    }

    public interface IExporter
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDocumentOutputConverter : IExporter
    {
        string DefaultExtension { get; }
        void Convert(IDocument document, string outputPath);
    }

    public interface IJob
    {
        IIndexField[] IndexFields { get; }
    }

    public interface IApplication
    {
        string SerialNumber { get; }
        string LicenseLevel { get; }
    }

    /// <summary>
    /// Its assembly version is fixed at 3.2 in this stub, so IsExpectedKofaxExpressVersion always
    /// passes against it.
    /// </summary>
    public interface IReleaseScript
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        ReleaseMode WorkingMode { get; }
        bool IsSupported(ReleaseMode mode);
        void DeserializeSettings(Stream input);
        void SerializeSettings(Stream output);
        void Setup(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData);
        object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData);
        object StartBatch(IBatch batch);
        object StartDocument(IDocument doc);
        void Release(IDocument doc);
        void Release(IPage page);
        void EndDocument(IDocument doc, object handle, ReleaseResult result);
        void EndBatch(IBatch batch, object handle, ReleaseResult result);
        void EndRelease(object handle, ReleaseResult result);
    }

    public interface IReleaseScript2 : IReleaseScript
    {
        void Setup(IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData);
        void CustomizeSettings(IList<IExporter> exporters, IJob job, IApplication licenseData);
        object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData, IApplication licenseData);
    }
}
