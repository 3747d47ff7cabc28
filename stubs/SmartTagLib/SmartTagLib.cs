/*
 * STAND-IN for Office's smart tag type library (SmartTagLib), which no registry serves here.
 * It declares only the interfaces and members that the add-in (003) and the action plug-ins
 * (001, 005) call or implement; Office itself, the host that implements the site and the
 * property bag, is played by stubs/OfficeHost.
 */
namespace SmartTagLib
{
	/// <summary>
	/// Kind of text the host hands to ISmartTagRecognizer.Recognize.
	/// </summary>
	public enum IF_TYPE
	{
		IF_TYPE_PARA = 1
	}

	/// <summary>
	/// Key/value store of one smart tag; keys keep the order of their first Write.
	/// </summary>
	public interface ISmartTagProperties
	{
		int Count { get; }
		string get_KeyFromIndex(int Index);
		string get_ValueFromIndex(int Index);
		void Write(string Key, string Value);
	}

	/// <summary>
	/// Host side of recognition: hands out property bags and receives committed tags.
	/// </summary>
	public interface ISmartTagRecognizerSite
	{
		ISmartTagProperties GetNewPropertyBag();
		void CommitSmartTag(string strSmartTagType, int Start, int Length, ISmartTagProperties Properties);
	}

	public interface ISmartTagRecognizer
	{
		string ProgId { get; }
		string get_Name(int LocaleID);
		string get_Desc(int LocaleID);
		int SmartTagCount { get; }
		string get_SmartTagName(int SmartTagID);
		string get_SmartTagDownloadURL(int SmartTagID);
		void Recognize(string Text, IF_TYPE DataType, int LocaleID, ISmartTagRecognizerSite RecognizerSite);
	}

	public interface ISmartTagAction
	{
		string ProgId { get; }
		string get_Name(int LocaleID);
		string get_Desc(int LocaleID);
		int SmartTagCount { get; }
		string get_SmartTagName(int SmartTagID);
		string get_SmartTagCaption(int SmartTagID, int LocaleID);
		int get_VerbCount(string SmartTagName);
		int get_VerbID(string SmartTagName, int VerbIndex);
		string get_VerbCaptionFromID(int VerbID, string ApplicationName, int LocaleID);
		string get_VerbNameFromID(int VerbID);
		void InvokeVerb(int VerbID, string ApplicationName, object Target, ISmartTagProperties Properties, string Text, string Xml);
	}
}
