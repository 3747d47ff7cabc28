/*
 * STAND-IN for Office as the host that loads the smart tag add-in (003). It does Office's part
 * and no more: it creates the add-in's Recognizer and Action, passes the text given on the command
 * line to Recognizer.Recognize with its own recognizer site and property bags, prints every
 * committed smart tag and the Action's menu, and, when a verb ID and an application name follow
 * the text, calls Action.InvokeVerb with the first tag's properties and text.
 * Usage: OfficeHost.exe "text" [verbID applicationName]
 */
using System;
using System.Collections;
using SmartTagLib;

namespace OfficeHost
{
	// property bag of one smart tag; keys keep the order of their first Write
	public class PropertyBag : ISmartTagProperties
	{
		private ArrayList m_alKeys = new ArrayList();
		private Hashtable m_htValues = new Hashtable();

		public int Count
		{
			get { return m_alKeys.Count; }
		}

		public string get_KeyFromIndex(int Index)
		{
			return (string)m_alKeys[Index];
		}

		public string get_ValueFromIndex(int Index)
		{
			return (string)m_htValues[m_alKeys[Index]];
		}

		public void Write(string Key, string Value)
		{
			if (!m_htValues.ContainsKey(Key)) m_alKeys.Add(Key);
			m_htValues[Key] = Value;
		}
	}

	// one smart tag committed by the recognizer; Start counts from 1 as in Office
	public class CommittedTag
	{
		public string SmartTagType;
		public int Start;
		public int Length;
		public ISmartTagProperties Properties;
	}

	public class RecognizerSite : ISmartTagRecognizerSite
	{
		public ArrayList Tags = new ArrayList();

		public ISmartTagProperties GetNewPropertyBag()
		{
			return new PropertyBag();
		}

		public void CommitSmartTag(string strSmartTagType, int Start, int Length, ISmartTagProperties Properties)
		{
			CommittedTag tag = new CommittedTag();
			tag.SmartTagType = strSmartTagType;
			tag.Start = Start;
			tag.Length = Length;
			tag.Properties = Properties;
			Tags.Add(tag);
		}
	}

	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1 && args.Length != 3)
			{
				Console.WriteLine("Usage: OfficeHost.exe \"text\" [verbID applicationName]");
				return 2;
			}
			string sText = args[0];

			Selvilio.SmartTags.Recognizer recognizer = new Selvilio.SmartTags.Recognizer();
			RecognizerSite site = new RecognizerSite();
			recognizer.Recognize(sText, IF_TYPE.IF_TYPE_PARA, 1033, site);
			Console.WriteLine("Recognizer: " + recognizer.get_Name(1033) + " - " + recognizer.get_Desc(1033));
			foreach (CommittedTag tag in site.Tags)
			{
				Console.WriteLine("Tag " + tag.SmartTagType + " at " + tag.Start + " length " + tag.Length +
					" \"" + sText.Substring(tag.Start - 1, tag.Length) + "\"");
				for (int i = 0; i < tag.Properties.Count; i++)
					Console.WriteLine("  " + tag.Properties.get_KeyFromIndex(i) + " = " + tag.Properties.get_ValueFromIndex(i));
			}

			Selvilio.SmartTags.Action action = new Selvilio.SmartTags.Action();
			Console.WriteLine("Action: " + action.get_Name(1033) + " - " + action.get_Desc(1033));
			for (int id = 1; id <= action.SmartTagCount; id++)
			{
				string sName = action.get_SmartTagName(id);
				Console.WriteLine("Smart tag " + id + ": " + sName + " \"" + action.get_SmartTagCaption(id, 1033) + "\"");
				for (int v = 1; v <= action.get_VerbCount(sName); v++)
				{
					int iVerbID = action.get_VerbID(sName, v);
					Console.WriteLine("  Verb " + iVerbID + ": \"" + action.get_VerbCaptionFromID(iVerbID, "", 1033) +
						"\" " + action.get_VerbNameFromID(iVerbID));
				}
			}

			if (args.Length == 3)
			{
				if (site.Tags.Count == 0)
				{
					Console.WriteLine("No smart tag to invoke the verb on.");
					return 1;
				}
				CommittedTag first = (CommittedTag)site.Tags[0];
				Console.WriteLine("InvokeVerb " + args[1] + " in " + args[2]);
				action.InvokeVerb(Convert.ToInt32(args[1]), args[2], null, first.Properties,
					sText.Substring(first.Start - 1, first.Length), "");
			}
			return 0;
		}
	}
}
