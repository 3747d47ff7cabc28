/*
 * STAND-IN for the Office applications that TemplateTemplate (005) drives: Word, Excel and
 * PowerPoint, and the MsoTriState enum of Microsoft.Office.Core. Office is not rebuilt here; each
 * Application only does plainly what it is asked and prints it: the document, workbook or
 * presentation made from a template, and the macro run with its first three arguments.
 * Interaction.CreateObject("Word.Application") finds these classes under Mono by their full names.
 */
using System;
using System.IO;
using System.Text;
using SmartTagLib;

namespace Microsoft.Office.Core
{
	public enum MsoTriState
	{
		msoTrue = -1,
		msoFalse = 0
	}
}

namespace Office
{
	internal static class StandIn
	{
		// prints what the application was asked to do
		internal static void Print(string sApplication, string sText)
		{
			Console.WriteLine(sApplication + ": " + sText);
		}

		// the macro name and its first three arguments; a property bag is listed key by key
		internal static string MacroCall(string sMacro, object o1, object o2, object o3)
		{
			StringBuilder sb = new StringBuilder("Run " + sMacro + "(");
			ISmartTagProperties props = o1 as ISmartTagProperties;
			if (props == null) sb.Append(o1);
			else
			{
				sb.Append("{");
				for (int i = 0; i < props.Count; i++)
					sb.Append((i > 0 ? ", " : "") + props.get_KeyFromIndex(i) + "=" + props.get_ValueFromIndex(i));
				sb.Append("}");
			}
			return sb.Append(", " + o2 + ", " + o3 + ")").ToString();
		}
	}
}

namespace Word
{
	public class Application
	{
		public bool Visible;
		public Documents Documents = new Documents();

		public object Run(string MacroName, ref object varg1, ref object varg2, ref object varg3,
			ref object varg4, ref object varg5, ref object varg6, ref object varg7, ref object varg8, ref object varg9,
			ref object varg10, ref object varg11, ref object varg12, ref object varg13, ref object varg14, ref object varg15,
			ref object varg16, ref object varg17, ref object varg18, ref object varg19, ref object varg20, ref object varg21,
			ref object varg22, ref object varg23, ref object varg24, ref object varg25, ref object varg26, ref object varg27,
			ref object varg28, ref object varg29, ref object varg30)
		{
			Office.StandIn.Print("Word", Office.StandIn.MacroCall(MacroName, varg1, varg2, varg3));
			return null;
		}
	}

	public class Documents
	{
		public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
		{
			Document doc = new Document();
			doc.Template = Convert.ToString(Template);
			Office.StandIn.Print("Word", "new document from " + doc.Template);
			return doc;
		}
	}

	public class Document
	{
		public string Template;
	}
}

namespace Excel
{
	public class Application
	{
		public bool Visible;
		public Workbooks Workbooks = new Workbooks();

		public object Run(object Macro, object Arg1, object Arg2, object Arg3, object Arg4, object Arg5, object Arg6,
			object Arg7, object Arg8, object Arg9, object Arg10, object Arg11, object Arg12, object Arg13, object Arg14,
			object Arg15, object Arg16, object Arg17, object Arg18, object Arg19, object Arg20, object Arg21, object Arg22,
			object Arg23, object Arg24, object Arg25, object Arg26, object Arg27, object Arg28, object Arg29, object Arg30)
		{
			Office.StandIn.Print("Excel", Office.StandIn.MacroCall(Convert.ToString(Macro), Arg1, Arg2, Arg3));
			return null;
		}
	}

	public class Workbooks
	{
		public Workbook Add(object Template)
		{
			Workbook wkb = new Workbook();
			wkb.Template = Convert.ToString(Template);
			Office.StandIn.Print("Excel", "new workbook from " + wkb.Template);
			return wkb;
		}
	}

	public class Workbook
	{
		public string Template;
	}
}

namespace PowerPoint
{
	public class Application
	{
		public Microsoft.Office.Core.MsoTriState Visible;
		public Presentations Presentations = new Presentations();

		public object Run(string MacroName, ref object[] safeArrayOfParams)
		{
			object[] args = new object[3];
			Array.Copy(safeArrayOfParams, args, Math.Min(3, safeArrayOfParams.Length));
			Office.StandIn.Print("PowerPoint", Office.StandIn.MacroCall(MacroName, args[0], args[1], args[2]));
			return null;
		}
	}

	public class Presentations
	{
		// an untitled presentation made from the template is named after it
		public Presentation Open(string FileName, Microsoft.Office.Core.MsoTriState ReadOnly,
			Microsoft.Office.Core.MsoTriState Untitled, Microsoft.Office.Core.MsoTriState WithWindow)
		{
			Presentation ptx = new Presentation();
			ptx.FullName = Path.GetFileNameWithoutExtension(FileName) + "1";
			Office.StandIn.Print("PowerPoint", "new presentation " + ptx.FullName + " from " + FileName);
			return ptx;
		}
	}

	public class Presentation
	{
		public string FullName;
	}
}
