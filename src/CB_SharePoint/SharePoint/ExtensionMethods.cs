namespace CB_SharePoint.SharePoint
{
}
