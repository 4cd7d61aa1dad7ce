using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Text.RegularExpressions;
namespace PrineNia.Imaging;
/// <summary>IOD UID and module name from one module-IOD definition.
/// 模块 IOD 定义中的 UID 和模块名</summary>
public sealed record IodDefinition(string Uid,string Name,string FilePath);
/// <summary>Generic node for IOD module contents (module -> children tree).
/// 通用節點(模組 IOD 內容)(模組 -> 子樹)　Name 為標籤 (模組名或元素名)</summary>
public sealed record IodNode(string Name,uint?Tag,IReadOnlyList<IodNode>Children);
/// <summary>Loads and parses module-IOD definition files. Pure data, no UI/rendering.
/// 於 load/parse module-IOD 定義檔, 純資料不碰 UI/rendering。</summary>
public static class IodCatalog{
/// <summary>Load and parse all module-IOD definition files into a list sorted by name (ordinal).
/// 讀取目錄下的 module-IOD 定義檔, 依名稱排序。Load: definition directory -> module-IOD list.</summary>
public static IReadOnlyList<IodDefinition>Load(string directory)=>Directory.Exists(directory)?Directory.EnumerateFiles(directory,"*.def").Select(path=>{var match=Regex.Match(File.ReadAllText(path),"(?m)^SOPCLASS\\s+\"([^\"]+)\"\\s+\"([^\"]+)\"");return match.Success?new IodDefinition(match.Groups[1].Value,match.Groups[2].Value,path):null;}).OfType<IodDefinition>().OrderBy(x=>x.Name,StringComparer.Ordinal).ToArray():[];
/// <summary>Read the module's definitions into a tree for tree display. Pure tree conversion.
/// 讀取模組下的定義, 轉成樹使用。這裡只做純樹轉換</summary>
public static IReadOnlyList<IodNode>Read(IodDefinition definition){
	// Lines starting with # are blanked first, so a commented-out MODULE or tag line is never
	// matched.
	string text=Regex.Replace(File.ReadAllText(definition.FilePath),"(?m)^\\s*#.*$","");var modules=Regex.Matches(text,"(?m)^MODULE\\s+\"([^\"]+)\"[^\\r\\n]*");var list=new List<IodNode>();
	// Each module's body runs from the end of its MODULE line to the next MODULE match, or to the
	// end of the text.
	for(int i=0;i<modules.Count;i++){var m=modules[i];list.Add(new(m.Groups[1].Value,null,Elements(text[(m.Index+m.Length)..(i+1<modules.Count?modules[i+1].Index:text.Length)])));}
	return list;
}
static IReadOnlyList<IodNode>Elements(string text){
	var list=new List<IodNode>();int start=0;
	while(start<text.Length){
		// Finds the next "(0x" followed by eight hex digits and a comma. When none is left, the
		// loop ends.
		var tag=Regex.Match(text[start..],"\\(0x([0-9a-fA-F]{8}),");if(!tag.Success)break;
		int open=start+tag.Index,end=open+1,depth=1;bool quoted=false;
		// Finds the matching close paren by counting depth. Parens inside double quotes are
		// ignored.
		for(;end<text.Length;end++){char ch=text[end];if(ch=='"')quoted=!quoted;if(quoted)continue;if(ch=='(')depth++;if(ch==')'&&--depth==0)break;}
		// An opening paren that is never closed leaves the rest of the text unparsed.
		if(end>=text.Length)break;
		var label=Regex.Match(text[(end+1)..],"^\\s*\"([^\"]*)\"");uint value=uint.Parse(tag.Groups[1].Value,NumberStyles.HexNumber,CultureInfo.InvariantCulture);
		// Children are parsed recursively from the text inside the parentheses after the tag.
		// Without a quoted label, the name is the tag as eight hex digits, e.g. 0x00100010 gives
		// "00100010".
		int inner=open+tag.Length;list.Add(new(label.Success?label.Groups[1].Value:$"{value:X8}",value,Elements(text[inner..end])));
		// Resume after the closing paren and after the label, if one was matched.
		start=end+1+(label.Success?label.Length:0);
	}
	return list;
}
}
