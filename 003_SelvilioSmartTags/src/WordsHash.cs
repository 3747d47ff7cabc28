/*
 * The recognition data shared by TermsParser (which fills it), TermsRecognizer (which matches
 * against it), Recognizer and Action (which read row data back). Namespaces and types are numbered
 * from 1 in the order they are added; 0 means unknown. Every word maps to a Hashtable whose keys
 * are EntryDetailsKey (type, ID, namespace, position of the word in the term) and whose values are
 * the term's word count. Each row's inner XML is kept under its type, ID and namespace. The whole
 * structure is serialized to DataHash.bin between sessions.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace Selvilio.SmartTags
{
	// States of the character state machine shared by TermsParser and TermsRecognizer
	public enum FSM_State
	{
		BEGIN,
		DELIMITER,
		CHARACTER,
		ONECHARACTERWORD
	}

	// Key of a word's entry details: the term (type, ID, namespace) and the word's position in it
	[Serializable]
	public class EntryDetailsKey
	{
		private int m_iTypeNumber = 0;
		private string m_sID = null;
		private int m_iNamespaceNumber = 0;
		private int m_iWordPosition = 0;

		public int TypeNumber
		{
			get { return m_iTypeNumber; }
		}

		public string ID
		{
			get { return m_sID; }
		}

		public int NamespaceNumber
		{
			get { return m_iNamespaceNumber; }
		}

		public int WordPosition
		{
			get { return m_iWordPosition; }
			set { m_iWordPosition = value; }
		}

		public EntryDetailsKey(int iTypeNumber, string sID, int iNamespaceNumber, int iWordPosition)
		{
			m_iTypeNumber = iTypeNumber;
			m_sID = sID;
			m_iNamespaceNumber = iNamespaceNumber;
			m_iWordPosition = iWordPosition;
		}

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType()) return false;

			EntryDetailsKey edk = (EntryDetailsKey)obj;

			return (m_iTypeNumber == edk.m_iTypeNumber && String.Equals(m_sID, edk.m_sID) &&
				m_iNamespaceNumber == edk.m_iNamespaceNumber && m_iWordPosition == edk.m_iWordPosition);
		}

		public override int GetHashCode()
		{
			// The word position is left out: TermsRecognizer raises it on keys that sit in a
			// Hashtable and removes them later, which needs an unchanged hash code.
			return (m_sID == null ? 0 : m_sID.GetHashCode()) ^ (m_iTypeNumber << 16) ^ m_iNamespaceNumber;
		}
	}

	[Serializable]
	public class WordsHash
	{
		private ArrayList m_alNamespaces = new ArrayList();		// namespace names; number = index + 1
		private ArrayList m_alTypes = new ArrayList();			// type (data set) names; number = index + 1
		private Hashtable m_htWords = new Hashtable();			// word -> Hashtable (EntryDetailsKey -> word count)
		private Hashtable m_htRows = new Hashtable();			// EntryDetailsKey with position 0 -> row inner XML

		public int AddNamespace(string sNamespace)
		{
			m_alNamespaces.Add(sNamespace);
			return m_alNamespaces.Count;
		}

		public int AddType(string sType)
		{
			m_alTypes.Add(sType);
			return m_alTypes.Count;
		}

		public int GetNamespaceNumber(string sNamespace)
		{
			return m_alNamespaces.IndexOf(sNamespace) + 1;
		}

		public int GetTypeNumber(string sType)
		{
			return m_alTypes.IndexOf(sType) + 1;
		}

		public string GetNamespaceName(int iNamespaceNumber)
		{
			if (iNamespaceNumber < 1 || iNamespaceNumber > m_alNamespaces.Count) return null;
			return (string)m_alNamespaces[iNamespaceNumber - 1];
		}

		public string GetTypeName(int iTypeNumber)
		{
			if (iTypeNumber < 1 || iTypeNumber > m_alTypes.Count) return null;
			return (string)m_alTypes[iTypeNumber - 1];
		}

		// returns the entry details of a word, creating them for a new word
		public Hashtable AddWord(string sWord)
		{
			Hashtable htEntryDetails = (Hashtable)m_htWords[sWord];
			if (htEntryDetails == null)
			{
				htEntryDetails = new Hashtable();
				m_htWords.Add(sWord, htEntryDetails);
			}
			return htEntryDetails;
		}

		// returns the entry details of a word or null for an unknown word
		public Hashtable GetWordEntryDetails(string sWord)
		{
			return (Hashtable)m_htWords[sWord];
		}

		public void AddRowInnerXML(int iTypeNumber, string sID, int iNamespaceNumber, string sRowInnerXML)
		{
			m_htRows[new EntryDetailsKey(iTypeNumber, sID, iNamespaceNumber, 0)] = sRowInnerXML;
		}

		public string GetRowInnerXMLData(int iTypeNumber, string sID, int iNamespaceNumber)
		{
			return (string)m_htRows[new EntryDetailsKey(iTypeNumber, sID, iNamespaceNumber, 0)];
		}

		// returns the TERM text of a row, or null when the row is unknown or has no TERM
		public string GetTermByRowDetails(int iTypeNumber, string sID, int iNamespaceNumber)
		{
			string sRowInnerXML = GetRowInnerXMLData(iTypeNumber, sID, iNamespaceNumber);
			if (sRowInnerXML == null) return null;

			try
			{
				XmlTextReader reader = new XmlTextReader(sRowInnerXML, XmlNodeType.Element, null);
				reader.XmlResolver = null;
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("TERM"))
						return reader.ReadString();
				}
			}
			catch (Exception ex)
			{
				STLogger.LogMessage(ex.ToString());
			}
			return null;
		}

		// drops the rows and word entries of one data set; its type and namespace numbers stay
		public void RemoveDataset(string sTypeName, string sNamespaceName)
		{
			int iTypeNumber = GetTypeNumber(sTypeName);
			int iNamespaceNumber = GetNamespaceNumber(sNamespaceName);
			if (iTypeNumber == 0 || iNamespaceNumber == 0) return;

			ArrayList alRemoveKeys = new ArrayList();
			foreach (EntryDetailsKey edk in m_htRows.Keys)
			{
				if (edk.TypeNumber == iTypeNumber && edk.NamespaceNumber == iNamespaceNumber) alRemoveKeys.Add(edk);
			}
			foreach (object o in alRemoveKeys) m_htRows.Remove(o);

			ArrayList alEmptyWords = new ArrayList();
			foreach (DictionaryEntry de in m_htWords)
			{
				Hashtable htEntryDetails = (Hashtable)de.Value;
				alRemoveKeys.Clear();
				foreach (EntryDetailsKey edk in htEntryDetails.Keys)
				{
					if (edk.TypeNumber == iTypeNumber && edk.NamespaceNumber == iNamespaceNumber) alRemoveKeys.Add(edk);
				}
				foreach (object o in alRemoveKeys) htEntryDetails.Remove(o);
				if (htEntryDetails.Count == 0) alEmptyWords.Add(de.Key);
			}
			foreach (object o in alEmptyWords) m_htWords.Remove(o);
		}

		public bool SaveToBinaryFile(string sFileName)
		{
			try
			{
				using (FileStream fs = new FileStream(sFileName, FileMode.Create, FileAccess.Write))
				{
					new BinaryFormatter().Serialize(fs, this);
				}
				return true;
			}
			catch (Exception ex)
			{
				STLogger.LogMessage(ex.ToString());
				return false;
			}
		}

		// replaces the contents of this instance, which the parser and recognizer already share
		public bool ReadFromBinaryFile(string sFileName)
		{
			if (!File.Exists(sFileName)) return false;

			try
			{
				WordsHash wh;
				using (FileStream fs = new FileStream(sFileName, FileMode.Open, FileAccess.Read))
				{
					wh = (WordsHash)new BinaryFormatter().Deserialize(fs);
				}
				m_alNamespaces = wh.m_alNamespaces;
				m_alTypes = wh.m_alTypes;
				m_htWords = wh.m_htWords;
				m_htRows = wh.m_htRows;
				return true;
			}
			catch (Exception ex)
			{
				STLogger.LogMessage(ex.ToString());
				return false;
			}
		}
	}
}
