/*
 * Loads an Overlay XML document from the user path, or from the fallback when that file is absent,
 * and finds, resets or adds per-SOP and per-position elements. Reset must run for a uid before
 * EnsurePosition, which throws when the SOP is missing. Save writes only when dirty and rolls the
 * overlay back if the other settings fail.
 */
using System;using System.IO;using System.Linq;using System.Xml;using System.Xml.Linq;
namespace PrineNia.Imaging{
/// <summary>Edits a user copy of the shared overlay template without changing application settings.</summary>
public sealed class OverlayEditor{readonly string path;public XDocument Document{get;}
public bool IsDirty{get;private set;}
/// <summary>
/// The DTD is prohibited and the resolver is null. The root must be named Overlay. Even when the
/// fallback is loaded, Save writes to the user path.
/// </summary>
public OverlayEditor(string path,string fallback){this.path=path;using var reader=XmlReader.Create(File.Exists(path)?path:fallback,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null});Document=XDocument.Load(reader);if(Document.Root?.Name!="Overlay")throw new InvalidDataException("Invalid Overlay.xml");}
public XElement Sop(string uid)=>Document.Root!.Elements("SOP").FirstOrDefault(x=>(string?)x.Attribute("uid")==uid);
public XElement? Position(string uid,string position)=>Sop(uid)?.Elements("Position").FirstOrDefault(x=>(string?)x.Attribute("id")==position);
/// <summary>
/// Clones the SOP whose uid is "default" and sets the clone's uid. It replaces the first matching
/// SOP in place, or appends when none exists.
/// </summary>
public void Reset(string uid){var fallback=Sop("default")??throw new InvalidDataException("Default overlay is missing.");var copy=new XElement(fallback);copy.SetAttributeValue("uid",uid);var existing=Sop(uid);if(existing is not null)existing.ReplaceWith(copy);else Document.Root!.Add(copy);IsDirty=true;}
/// <summary>
/// Edits made directly on returned elements do not set IsDirty, so callers must call this or Save
/// skips writing the overlay.
/// </summary>
public void Changed()=>IsDirty=true;
public XElement EnsurePosition(string uid,string position){var sop=Sop(uid)??throw new InvalidOperationException("Load Default first.");var element=Position(uid,position);if(element is null){element=new("Position",new XAttribute("id",position));sop.Add(element);}return element;}
/// <summary>Saves Overlay.xml only when dirty, then the other settings. If those fail, the overlay file is restored to its previous content.</summary>
public void Save(Func<bool> saveOtherSettings){if(!IsDirty){if(!saveOtherSettings())throw new IOException("Settings save failed.");return;}Directory.CreateDirectory(Path.GetDirectoryName(path)!);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";var backup=File.Exists(path)?File.ReadAllBytes(path):null;try{Document.Save(temp);File.Move(temp,path,true);try{if(!saveOtherSettings())throw new IOException("Settings save failed.");}catch{if(backup is null)File.Delete(path);else File.WriteAllBytes(path,backup);throw;}}finally{if(File.Exists(temp))File.Delete(temp);}}
}
}
