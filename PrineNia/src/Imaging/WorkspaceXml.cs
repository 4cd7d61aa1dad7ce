/*
 * Reads, checks, builds and writes workspace XML made of Palette, Pane and Image elements, and
 * applies one Image element's window and orientation to the live view state. Number and Integer
 * parse attributes with the invariant culture. They return a fallback when an attribute is missing
 * and throw InvalidDataException when it is malformed. Validate is built on them. Read and Save
 * both run Validate, so a document that fails the checks is neither returned nor written. Geometry
 * reduces a transform to a quarter-turn count and a flip flag, while Apply rebuilds a transform
 * from either the wpf_ attributes or the older geo_org/geo_dir pair.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Xml; using System.Xml.Linq;
namespace PrineNia.Imaging; public static class WorkspaceXml {
 /// <summary>
 /// Exponent forms such as "1e3" are accepted. Text that does not parse, NaN and infinities all
 /// throw, even though a fallback exists.
 /// </summary>
 public static double Number(XElement node,string name,double fallback=0){var a=node.Attribute(name);if(a==null)return fallback;if(!double.TryParse(a.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out var v)||!double.IsFinite(v))throw new InvalidDataException("Invalid workspace "+name+".");return v;}
 /// <summary>
 /// Parsing goes through Number, so "3.0" yields 3, while "2.5" or anything outside the int range
 /// throws.
 /// </summary>
 public static int Integer(XElement node,string name,int fallback=0){var v=Number(node,name,fallback);if(v!=Math.Truncate(v)||v<int.MinValue||v>int.MaxValue)throw new InvalidDataException("Invalid workspace "+name+".");return(int)v;}
 /// <summary>
 /// DTDs are prohibited and no resolver is set, so external entities are never fetched.
 /// </summary>
 public static XDocument Read(string path){var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null};using var reader=XmlReader.Create(path,settings);var doc=XDocument.Load(reader);Validate(doc);return doc;}
 /// <summary>
 /// Each pane's slot y*cols+x must be unique. A link must point to another slot in the grid whose
 /// column and row are both no greater than the pane's own. For example, with cols 3 and rows 2,
 /// pane (2,1) is slot 5: links 4 and 2 pass, 5 is rejected as itself and 6 as out of range. Seed,
 /// inverse and flag are parsed only to prove they are integers.
 /// </summary>
 public static void Validate(XDocument doc){if(doc.Root?.Name!="Workspace"||!doc.Root.Elements("Palette").Any())throw new InvalidDataException("Invalid workspace document.");foreach(var palette in doc.Root.Elements("Palette")){int rows=Integer(palette,"row"),cols=Integer(palette,"col");if(rows<1||rows>6||cols<1||cols>6)throw new InvalidDataException("Invalid workspace layout.");HashSet<int> indexes=[];foreach(var pane in palette.Elements("Pane")){int x=Integer(pane,"x"),y=Integer(pane,"y");if(x<0||x>=cols||y<0||y>=rows||!indexes.Add(y*cols+x))throw new InvalidDataException("Invalid workspace pane.");int row=Integer(pane,"row",1);if(row<1||row>6||Integer(pane,"col",1) is<1 or>6)throw new InvalidDataException("Invalid image layout.");if(Number(pane,"percentH")<0||Number(pane,"percentV")<0)throw new InvalidDataException("Invalid pane size.");int link=Integer(pane,"link",-1);if(link<-1||link>=rows*cols||link==y*cols+x||link>=0&&(link%cols>x||link/cols>y))throw new InvalidDataException("Invalid pane link.");Integer(pane,"seed");foreach(var image in pane.Elements("Image")){if(string.IsNullOrWhiteSpace((string?)image.Attribute("uid")))throw new InvalidDataException("Missing image UID.");foreach(var name in new[]{"width","center","zoom","pan_x","pan_y","wpf_rotation","wpf_flipx","wpf_flipy"})Number(image,name);if(Integer(image,"frame")<0||Integer(image,"geo_org")<0||Integer(image,"geo_org")>3||Integer(image,"geo_dir",1)<0||Integer(image,"geo_dir",1)>1)throw new InvalidDataException("Invalid workspace image geometry.");Integer(image,"inverse");Integer(image,"flag");}}}}
 /// <summary>
 /// The timestamp uses local time.
 /// </summary>
 public static XDocument Document(IEnumerable<XElement> palettes){var now=DateTime.Now;return new XDocument(new XDeclaration("1.0","utf-8",null),new XElement("Workspace",new XAttribute("date",now.ToString("yyyyMMdd")),new XAttribute("time",now.ToString("HHmmss")),palettes));}
 /// <summary>
 /// The parent folder is created first, so a new path can be saved.
 /// </summary>
 public static void Save(string path,XDocument doc){Validate(doc);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);AnnotationXml.Save(path,doc);}
 /// <summary>
 /// Rotation is rounded to the nearest quarter turn, and a vertical flip adds 180°. For example,
 /// 90° with no flips gives turn 1, turns (−1 mod 4) = 3 and flipped 1; a horizontal flip alone at
 /// 0° gives turns 1 and flipped 0.
 /// </summary>
 public static (int turns,int flipped)Geometry(ImageTransformState transform){bool fx=transform.FlipScaleX<0,fy=transform.FlipScaleY<0;int turn=(int)Math.Round((transform.Rotation+(fy?180:0))/90.0);return(fx!=fy?((1+turn)%4+4)%4:(-turn%4+4)%4,fx==fy?1:0);}
 /// <summary>
 /// The window is replaced only when the stored width is positive, but Inverted is always set.
 /// Without wpf_rotation, geo_dir 1 rotates by −90·geo_org (for example, orientation 1 gives −90°),
 /// and geo_dir 0 flips and then rotates by 90·(geo_org−1). Pan is stored as a fraction of the
 /// image size, so pan_x 0.25 on width 512 gives X 128.
 /// </summary>
 public static void Apply(XElement node,WindowLevel window,ImageTransformState transform,double width,double height){double win=Number(node,"width");if(win>0){window.Width=win;window.Center=Number(node,"center");}window.Inverted=Integer(node,"inverse")!=0;transform.ResetImage();if(node.Attribute("wpf_rotation")!=null){if(Number(node,"wpf_flipx",1)<0)transform.Flip(false);if(Number(node,"wpf_flipy",1)<0)transform.Flip(true);transform.RotateBy(Number(node,"wpf_rotation"));}else{int orientation=Integer(node,"geo_org"),dir=Integer(node,"geo_dir",1);if(dir==0)transform.Flip(false);transform.RotateBy(dir==1?-90*orientation:90*(orientation-1));}double z=Number(node,"zoom",1);transform.Zoom=z>0?z:1;transform.X=Number(node,"pan_x")*width;transform.Y=Number(node,"pan_y")*height;}
}
