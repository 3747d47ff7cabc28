/*
 * Turns one term of a data set into word entries in the shared WordsHash. ParseTerm splits the
 * term with a character state machine driven by ParserSettings and collects each lower-cased word
 * with its 1-based position through AddWord. StoreWords then registers the term's namespace, type
 * and row XML and adds, under every word, a key of type, ID, namespace and position whose value is
 * the term's word count. The temporary list and position counter are instance state reset for each
 * term, so ParseTerm calls on one instance must not overlap.
 */
using System;
using System.Collections;

namespace Selvilio.SmartTags 
{
	////////////////////////////////////////////////////////////////////////////////
	//
	// Class TermsParser:
	// Parser that extracts words for each term in a given data set
	//
	////////////////////////////////////////////////////////////////////////////////
	public class TermsParser
	{
		#region Temporary data structure, used only while constructing WordsHash

		// Words and its position in entire term
		private class TempEntryDetailsEntry
		{
			#region Members and Properties

			private string m_sWord = null;			// a word from a given term  
			private int m_iWordPosition = 0;		// position of a word in a given term

			// does string checking and assigns local field values
			public string Word	
			{
				get { return m_sWord; }		
				set 
				{
					// A null word is logged and ignored, leaving the previous value, which is null
					// for a new entry.
					if (value == null)
					{
						STLogger.LogMessage( STHandler.GetResourceString("Error048") );
						return;
					}

					m_sWord = value; 
				}
			}

			// does position checking and assigns local field values
			public int WordPosition	
			{
				get { return m_iWordPosition; }		
				set { m_iWordPosition = value; }	
			}
			#endregion

			// checks the string and assigns local propery values
			public TempEntryDetailsEntry(string sWord, int iWordPosition)
			{
				Word = sWord;
				WordPosition = iWordPosition;
			}
		}

		#endregion

		#region Data Members

		private WordsHash m_ClientWordsHash = null;		// mutable data structure that holds parsed data, retrieved from the internal TermsParser data structure
		/// <summary>
		/// Reset to 1 at the start of each term and post-incremented by AddWord, so a term's words
		/// are numbered 1, 2, 3 in text order.
		/// </summary>
		private int m_iWordPosition = 0;				// position of a word in a given term

		// used for collecting words and their positions while parsing a term
		// words are being added using the AddWord method
		// at the end of parsing a given term all words and corresponding data are being stored in the WordsHash
		// using the StoreWords method
		private ArrayList m_TempEntryDetailsArray;

		#endregion

		// Adds word to the m_TempEntryDetailsArray
		// This method is used only while constructing internal data structure in ParseTerm method
		private void AddWord(string sWord)
		{
			// parameter must be specified
			if (sWord == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error049") );
				return;
			}

			// check precondition
			if (sWord.Length == 0) return;

			try
			{
				// Words are lower-cased here and TermsRecognizer lower-cases paragraph words
				// before lookup, so matching ignores case. An empty word returns above without
				// using a position number, which keeps positions consecutive.
				m_TempEntryDetailsArray.Add(new TempEntryDetailsEntry(sWord.ToLower(), m_iWordPosition++));
			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error050") + ex.ToString() );
			}
		}

		// <summary>
		// Class constructor
		// This is the place where member fields are being initialized 
		// </summary>
		public TermsParser(WordsHash ws)
		{
			// parameter must be specified
			if (ws == null)
			{
				// Without a WordsHash the constructor returns early and leaves both the list and
				// the hash reference null.
				STLogger.LogMessage( STHandler.GetResourceString("Error051") );
				return;
			}

			// allocate new array
			try
			{
				m_TempEntryDetailsArray = new ArrayList();
			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error052") + ex.ToString() );
				return;
			}

			m_ClientWordsHash = ws;
		}


		~TermsParser()
		{
			// remove temporary data strucure
			// dispose members at class destruction
			if (m_TempEntryDetailsArray != null) m_TempEntryDetailsArray.Clear();
		}

		// Storing the parsed words from TempEntryDetailsArray array has finished
		// The words will now be stored in the WordsHash together with the position of each
		// word in the term and the number of words that form the term
		// 
		// m_TempEntryDetailsArray is a temporary array
		private void StoreWords(string sID, string sType, string sNamespace, string sRowInnerXML)
		{

			// A term that yields no words stores nothing, not even its row XML.
			if (m_TempEntryDetailsArray.Count == 0) return;

			// reference to the EntryDetails hash table of a given word
			Hashtable tHashEntryDetails = null;

			// put terms in their corresponding hashes
			int iNamespaceNumber = m_ClientWordsHash.GetNamespaceNumber(sNamespace);
			// A number of 0 means the name is not registered yet, so it is added and the returned
			// number is used; the type is handled the same way.
			if (iNamespaceNumber == 0) iNamespaceNumber = m_ClientWordsHash.AddNamespace(sNamespace);
			int iTypeNumber = m_ClientWordsHash.GetTypeNumber(sType);
			if (iTypeNumber == 0) iTypeNumber = m_ClientWordsHash.AddType(sType);
			// The row XML is recorded once per term under its type, ID and namespace, before any
			// of its words.
			m_ClientWordsHash.AddRowInnerXML(iTypeNumber, sID, iNamespaceNumber, sRowInnerXML);

			// add the words with their entry details
			foreach (TempEntryDetailsEntry ws in m_TempEntryDetailsArray)
			{
				try
				{
					tHashEntryDetails = m_ClientWordsHash.AddWord(ws.Word);
				
					// The value is the term's word count, which the recognizer compares with a
					// position to tell when a term is complete. For "new york city" each word gets
					// a key with its own position 1, 2 or 3 and the value 3. If an equal key is
					// already under that word, Add throws; the error is logged and the remaining
					// words are still stored.
					tHashEntryDetails.Add(new EntryDetailsKey(iTypeNumber, sID, iNamespaceNumber, ws.WordPosition), m_TempEntryDetailsArray.Count);
				}
				catch (Exception ex)
				{
					STLogger.LogMessage( STHandler.GetResourceString("Error053") + ex.ToString() );
				}
			}

			// empty the array (clear) - prepare fresh array for next time use
			m_TempEntryDetailsArray.Clear();
		}

		// Extracts words from term and puts them in hash Data structure
		public void ParseTerm(string sTerm, string sID, string sType, string sNamespace, string sRowInnerXML)
		{

			// parameter must be specified
			if (sTerm == null)
			{
				// A null term, ID or row XML aborts before the position counter or the temporary
				// list is touched.
				STLogger.LogMessage( STHandler.GetResourceString("Error054") );
				return;
			}

			if (sID == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error055") );
				return;
			}

			if (sRowInnerXML == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error056") );
				return;
			}


			// Each term numbers its words from 1 again.
			m_iWordPosition = 1;

			// DELIMITER follows a delimiter, CHARACTER is inside a run of ordinary characters that
			// began at iStartPosition, and ONECHARACTERWORD follows an emitted one-character word.
			// Delimiters end a run and are dropped; one-character words end a run and become words
			// of their own. Assuming a space is a delimiter and '&' a one-character word, "Smith &
			// Sons" yields smith, &, sons at positions 1, 2, 3.
			FSM_State eState = FSM_State.BEGIN;
			int i = 0, iStartPosition = 0;
			for (; i < sTerm.Length; i++) 
			{
				char c = sTerm[i];

				// Initial position: Beginning of the word
				// BEGIN, DELIMITER, CHARACTER, ONECHARACTERWORD
				if (ParserSettings.IsDelimiter(c)) 
				{
					switch (eState) 
					{
						// A run begins at iStartPosition, so it is moved past every delimiter; at
						// BEGIN it is 0, which covers a term that starts with an ordinary
						// character.
						case FSM_State.BEGIN: 
							eState = FSM_State.DELIMITER; 
							iStartPosition = i + 1;
							break;
						case FSM_State.DELIMITER: 
							iStartPosition = i + 1;
							break;
						case FSM_State.CHARACTER:
							// Closes the current run: the characters from iStartPosition up to,
							// but not including, the delimiter.
							AddWord(sTerm.Substring(iStartPosition, i - iStartPosition)); 
							eState = FSM_State.DELIMITER; 
							iStartPosition = i + 1;
							break;
						case FSM_State.ONECHARACTERWORD: 
							eState = FSM_State.DELIMITER; 
							iStartPosition = i + 1; 
							break;
					}
				} 
				else if (ParserSettings.IsOneCharacterWord(c)) 
				{
					switch (eState) 
					{						
						case FSM_State.BEGIN: 
							// A one-character word is emitted at once even when glued to other
							// text: under the same assumption "A&B" gives a, &, b.
							AddWord(sTerm.Substring(i, 1));
							eState = FSM_State.ONECHARACTERWORD; 
							iStartPosition = i + 1; 
							break;
						case FSM_State.CHARACTER: 
							// The run before the one-character word is emitted first so that
							// positions follow the text order.
							AddWord(sTerm.Substring(iStartPosition, i - iStartPosition));
							AddWord(sTerm.Substring(i, 1)); 
							eState = FSM_State.ONECHARACTERWORD; 
							iStartPosition = i + 1; 
							break;

						case FSM_State.DELIMITER: 
							AddWord(sTerm.Substring(i, 1));
							eState = FSM_State.ONECHARACTERWORD; 
							iStartPosition = i + 1; 
							break;
						case FSM_State.ONECHARACTERWORD: 
							AddWord(sTerm.Substring(i, 1));
							iStartPosition = i + 1; 
							break;
					}
				} 
				else 
				{
					switch (eState) 
					{
						// An ordinary character opens a run; iStartPosition already points at it,
						// and in CHARACTER state nothing changes until the run ends.
						case FSM_State.BEGIN:
							eState = FSM_State.CHARACTER; 
							break;
						case FSM_State.DELIMITER: 
							eState = FSM_State.CHARACTER; 
							break;
						case FSM_State.ONECHARACTERWORD:
							eState = FSM_State.CHARACTER;
							break;
					}
				}
			}

			// Only a run reaching the end of the term is still open; the other states have already
			// emitted everything.
			switch (eState) 
			{
				case FSM_State.CHARACTER: 
					AddWord(sTerm.Substring(iStartPosition, i - iStartPosition));
					break;
			}

			// At the end of parsing the given term store the words 
			StoreWords(sID, sType, sNamespace, sRowInnerXML);
		}


	}
}
