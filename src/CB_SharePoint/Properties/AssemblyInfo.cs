using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("CB_SharePoint")]
[assembly: AssemblyDescription("Export to SharePoint")]
[assembly: ComVisible(false)]
[assembly: Guid("6f1d3a52-8c47-4e0b-9b1e-2f7a5d6c3e81")]
[assembly: AssemblyVersion("3.2.0.0")]
[assembly: AssemblyFileVersion("3.2.0.0")]
[assembly: InternalsVisibleTo("CB_SharePoint.Tests")]
