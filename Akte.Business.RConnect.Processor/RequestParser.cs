using System;
using System.Collections.Generic;
using System.Xml;

namespace Akte.Business.RConnect.Processor;

/// <summary>
/// Reads the sync requests of the portal: an XML document with a TenantId element and the requested
/// ids as Id elements (none = all).
/// </summary>
class RequestParser
{
    internal List<Guid> ParseClientFullSyncRequest(string contentFile, ref string tenantId) => Parse(contentFile, out tenantId);

    internal List<Guid> ParseEmployeeSyncRequest(string contentFile, ref string tenantId) => Parse(contentFile, out tenantId);

    internal List<Guid> ParseAntiMoneyLaunderingRequest(string contentFile, out string tenantId) => Parse(contentFile, out tenantId);

    private static List<Guid> Parse(string contentFile, out string tenantId)
    {
        var document = new XmlDocument();
        document.Load(contentFile);
        tenantId = document.SelectSingleNode("//TenantId")?.InnerText.Trim() ?? string.Empty;
        var ids = new List<Guid>();
        foreach (XmlNode node in document.SelectNodes("//Id"))
        {
            ids.Add(Guid.Parse(node.InnerText.Trim()));
        }
        return ids;
    }
}
