// Stand-in for the host's CB_ProductInfo assembly: the one interface the connector implements.
using System.Collections.Generic;

namespace CB_ProductInfo
{
    public interface ICbProductInfo
    {
        IDictionary<string, string[]> ProductInfos(IDictionary<string, string[]> parameters);
    }
}
