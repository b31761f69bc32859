/*
 * Maps an XML list of panoramic package records for XmlSerializer: the ArrayOf360ViewerFiles root
 * holds repeated _360ViewerFiles elements.
 */
#region Usings

using System;
using System.Xml.Serialization;

#endregion

[XmlRootAttribute("ArrayOf360ViewerFiles")]
public class PanoramicPackageXMLHandler
{
    [XmlElementAttribute("_360ViewerFiles")]
    public PanoramicPackageXMLElement[] NonProcFile;
}

/// <summary>
/// Each field is read from a child element named after it.
/// </summary>
public class PanoramicPackageXMLElement
{
    [XmlElementAttribute]
    public Guid Id;
    [XmlElementAttribute]
    public string Name;
    [XmlElementAttribute]
    public long FileSize;
    [XmlElementAttribute]
    public string Folder;
    [XmlElementAttribute]
    public Guid FolderId;
    [XmlElementAttribute]
    public DateTime ModifiedDate;
}
