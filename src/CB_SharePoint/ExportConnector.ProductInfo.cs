/*
 * Reports product metadata for the connector as a dictionary of string arrays: an identity entry
 * that combines the connector's Guid, display name, short id and assembly version with fixed
 * product tags, plus lists of binaries to ship and to delete. The parameters argument is not read.
 */
using SharePoint = CB_SharePoint.SharePoint;
using System;
using System.Collections.Generic;
using System.Reflection;
using CB_ProductInfo;
using GALRANIA.Common;

namespace CB_SharePoint
{
    public partial class ExportConnector : ICbProductInfo
    {
        public IDictionary<string, String[]> ProductInfos(IDictionary<string, String[]> parameters)
        {
            IDictionary<string, String[]> info = new Dictionary<string, String[]>();
            info.Add("CB.Id", new string[] { "0", this.Id.ToString(), this.Name, ExportConnector.StringId, Assembly.GetAssembly(this.GetType()).GetName().Version.ToString(), "Kofax Express,Export Connectors", "Kofax Express,3.2" });
            info.Add("CB.Exp.Bin", new[] { "Microsoft.IdentityModel.dll" });
            info.Add("CB.Exp.Bin.DelIfLast", new[] { "CB_ProductInfo.dll" });
            return info;
        }
    }
}
