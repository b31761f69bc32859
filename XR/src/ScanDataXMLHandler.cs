/*
 * XmlSerializer maps an ArrayOfNonProcFile document onto these classes, one ScanDataXMLElement per
 * file entry.
 */
using System;
using System.Xml.Serialization;

[XmlRoot("ArrayOfNonProcFile")]
public class ScanDataXMLHandler
{
    /// <summary>
    /// Each NonProcFile child of the root becomes one array item, with no wrapping element around
    /// them.
    /// </summary>
    [XmlElement("NonProcFile")]
    public ScanDataXMLElement[] NonProcFile;
}

public class ScanDataXMLElement
{
    [XmlElement]
    public Guid Id;
    [XmlElement]
    public string Name;
    [XmlElement]
    public long FileSize;
    [XmlElement]
    public string Type;
    [XmlElement]
    public string Folder;
    [XmlElement]
    public DateTime ModifiedDate;
}
