/*
 * Maps an XML document with a dependencies root and repeated dependency elements onto a list of
 * Dependency objects. Each object reads child elements for name, version, license, component, id,
 * license path and URL.
 */
using System.Xml.Serialization;

namespace Launcher.data.persistent;

using System.Collections.Generic;
using System.Xml.Serialization;

[System.Xml.Serialization.XmlRootAttribute(ElementName = "dependencies")]
public class Dependencies
{
    /// <summary>
    /// Starts with an empty list, so a document with no dependency elements gives an empty list
    /// rather than null.
    /// </summary>
    public Dependencies()
    {
        Dependency = new();
    }
    

    /// <summary>
    /// Has no array wrapper, so each dependency element sits directly under the root.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute(ElementName = "dependency")]
    public List<Dependency> Dependency { get; set; }
}

public class Dependency
{

    [System.Xml.Serialization.XmlElementAttribute("name")]
    public string Name { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("version")]
    public string Version { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("license")]
    public string License { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("component")]
    public string Component { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("id")]
    public string Id { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("licensePath")]
    public string LicensePath { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("url")]
    public string Url { get; set; }
}
