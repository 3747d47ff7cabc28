/*
 * Finds known terms and pattern matches in a paragraph and reports each as a RecognizedTag.
 * RecognizeTerm drops the previous call's duplicate details and splits the paragraph into words
 * with character offsets through ParseParagraph. It then walks the words once, keeping partly
 * matched multi-word terms whose keys advance one position per matching word against the entries
 * TermsParser wrote into WordsHash. Every registered regular expression is then tried on each
 * word. All hits pass through AddRecognizedTag, which keeps the first tag per namespace, start and
 * length and lists every hit for that span for GetDuplicateSTDetails; this per-paragraph state
 * lives in the instance.
 */
using System;   
using System.Collections;
using System.Text.RegularExpressions; 

namespace Selvilio.SmartTags
{
	// Duplicate tags 
	// this class is used as value element of DuplicateRecognizedSTKey hash
	// see TermsRecognizer class for more details
	internal class DuplicateRecognizedSTDetails
	{
		#region Members and Properties

		private int m_iTypeNumber = 0;		// type number for given term (if duplicate tag occured)
		private string m_sID = null;		// hash key for given term (i.e. EntryDetails[m_sID])

		public int TypeNumber	
		{ 
			get { return m_iTypeNumber; }		
		}

		public string ID
		{ 
			get { return m_sID; }		
		}

		#endregion

		// again we need to override Equals and GetHashCode methods cause it might be used as hash key
		public override bool Equals(object obj)
		{

			// Equality uses ID and type number only; namespace and span are already fixed by the
			// DuplicateRecognizedSTKey under which these details are listed.
			if (obj == null || GetType() != obj.GetType()) return false;

			DuplicateRecognizedSTDetails rstd = (DuplicateRecognizedSTDetails)obj;

			return (m_sID.Equals(rstd.m_sID) && m_iTypeNumber == rstd.m_iTypeNumber);
		}

		public override int GetHashCode()
		{
			// Built from the same two fields as Equals, so equal details hash alike.
			return m_sID.GetHashCode() + m_iTypeNumber; 
		}

		/// <summary>
		/// A null ID is logged and the object keeps type 0 and a null ID.
		/// </summary>
		public DuplicateRecognizedSTDetails(int iTypeNumber, string sID)
		{
			// we always need recognized ID
			// SmartTags are always found using strings
			if (sID == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error057") );
				return;
			}

			m_iTypeNumber = iTypeNumber;
			m_sID = sID;
		}
	}

	// The nodes in the graph are words. The arcs are EntryDetails. The graph of all paragraphs is not used. Instead, the current state is maintened in the hashtable. A word has a hashtable with paths. When a path becomes empty, the node is removed from the current state. When a single path remains, the new node is added to the current state and the others are updated.

	// SmartTag is found, so stored in hash Data Structure
	public class RecognizedTag
	{
		#region Members and Properties

		private int m_iTypeNumber = 0;			// type number (Customer, Contact ...)
		private int m_iNamespaceNumber = 0;		// namespace number
		private int m_iStartPosition = 0;		// start position of the recognized term
		private int m_iTermLength = 0;			// length of a recognized term
		private string m_sID = null;			// hash key value for retrieving term (i.e. EntryDetails[m_sID])

		public int TypeNumber	
		{ get { return m_iTypeNumber; }		
		}

		public string ID 
		{ get { return m_sID; }		
		}

		public int StartPosition	
		{ get { return m_iStartPosition; }		
		}

		public int TermLength	
		{ get { return m_iTermLength; }		
		}

		public int NamespaceNumber	
		{ get { return m_iNamespaceNumber; }		
		}

		#endregion

		/// <summary>
		/// Describes a span by character offset and length within the paragraph given to
		/// RecognizeTerm; a null ID is logged and leaves every field at its default.
		/// </summary>
		public RecognizedTag(int iTypeNumber, string sID, int iNamespaceNumber, int iStartPosition, int iTermLength)
		{
			// we always need recognized ID
			// SmartTags are always found using strings
			if (sID == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error058") );
				return;
			}

			m_iTypeNumber = iTypeNumber;
			m_sID = sID;
			m_iNamespaceNumber = iNamespaceNumber;
			m_iStartPosition = iStartPosition;
			m_iTermLength = iTermLength;
		}
	}

	/// <summary>
	/// TermsRecognizer used for determining recognized term within parsed words
	/// </summary>
	public class TermsRecognizer
	{
		// the following three classes are temporary and diposable after they are used
		private class ParagraphWord
		{
			#region Members and Properties

			private string m_sWord = null;			// recognized word
			private int m_iStartPosition = 0;		// start position of the recognized word within paragraph
			// checking and construction of a local variable
			public string Word	
			{
				get { return m_sWord; }		
				set 
				{
					// A null word is logged and ignored, keeping the previous value.
					if (value == null)
					{
						STLogger.LogMessage( STHandler.GetResourceString("Error074") );
						return;
					}

					m_sWord = value; 
				}
			}
			// checking and construction of a local variable
			public int StartPosition	
			{
				get { return m_iStartPosition; }		
				set { m_iStartPosition = value; }		
			}
			#endregion

			public ParagraphWord(string sWord, int iStartPosition)
			{
				Word = sWord;
				StartPosition = iStartPosition;
			}
		}

		// data about a potential recognized term
		private class TermData
		{
			#region Members and Properties

			private int m_iTermLength = 0;			// the length of a potential recognized term
			private int m_iStartPosition = 0;		// position where the potential recognized term starts within paragraph
			// construction and assignment
			public int TermLength
			{
				get { return m_iTermLength; }		
				set { m_iTermLength = value; }		
			}
			// construction and assignment
			public int StartPosition
			{
				get { return m_iStartPosition; }		
				set { m_iStartPosition = value; }		
			}
			#endregion

			/// <summary>
			/// TermLength receives the EntryDetails value, the number of words in the term, not a
			/// character count; StartPosition is the character offset of the term's first word.
			/// </summary>
			public TermData(int iTermLength, int iStartPosition)
			{
				TermLength = iTermLength;
				StartPosition = iStartPosition;
			}

		}

		// STags defined by defining the same variables
		// different STags are defined with different ID (key of EntryDetails hash Table) for the same word
		// but we need to take only first one that appears in the paragraph - so Duplicates will be removed if such STags occur
		//
		// This structure is perfect key for hash since it describes unique tag occurence
		private class DuplicateRecognizedSTKey
		{
			#region Members and Properties

			private int m_iNamespaceNumber = 0;		// namespace number
			private int m_iStartPosition = 0;		// start position of a recognized term
			private int m_iTermLength = 0;			// length of a recognized term

			public int StartPosition	
			{ 
				get { return m_iStartPosition; }		
			}

			public int TermLength	
			{ 
				get { return m_iTermLength; }		
			}

			public int NamespaceNumber	
			{ 
				get { return m_iNamespaceNumber; }		
			}

			#endregion

			// This equals and hash code methods need to be overriden since we are using this structure as hash ket
			public override bool Equals(object obj)
			{

				// Two hits share a span when namespace, start and length all agree; type and ID
				// are not part of the key, which lets different terms over one span share it.
				if (obj == null || GetType() != obj.GetType()) return false;

				DuplicateRecognizedSTKey rstd = (DuplicateRecognizedSTKey)obj;

				return (m_iStartPosition == rstd.m_iStartPosition && m_iTermLength == rstd.m_iTermLength && m_iNamespaceNumber == rstd.m_iNamespaceNumber);
			}

			public override int GetHashCode()
			{
				// The fields are zero-padded into one string, e.g. namespace 2, start 15 and
				// length 7 give "00200001500007"; larger values only widen their part, and Equals
				// still compares the fields themselves.
				string sHash = string.Format("{0:D3}{1:D6}{2:D5}", m_iNamespaceNumber, m_iStartPosition, m_iTermLength);
				return sHash.GetHashCode(); 
			}

			public DuplicateRecognizedSTKey(int iNamespaceNumber, int iStartPosition, int iTermLength)
			{
				m_iNamespaceNumber = iNamespaceNumber;
				m_iStartPosition = iStartPosition;
				m_iTermLength = iTermLength;
			}

		}

		#region Data Member
		/// <summary>
		/// Anchored at both ends, so a paragraph word is tagged only when the whole word fits the
		/// address form.
		/// </summary>
		private const string m_csEMAIL_Pattern = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
			@"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
			@".)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
		/// <summary>
		/// Not anchored: a word is tagged when any part of it matches, and the tag then covers the
		/// whole word.
		/// </summary>
		private const string m_csURL_Pattern = @"(http|ftp|https):\/\/[\w]+(.[\w]+)([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?";

		private WordsHash m_WordsHash = null;					// core STag class - it is used for storing smart tags
		private ArrayList m_WordsArray = null;					// used for storing parsed words from the free text and their positions
		/// <summary>
		/// Regex does not override Equals, so each Regex object is its own key and registering the
		/// same pattern twice keeps both; their hits on one span still merge into a single tag
		/// through AddRecognizedTag.
		/// </summary>
		private Hashtable m_RegExpRecognizers = null;			// stores regular expressions (Regex -> Namespace number)
		private Hashtable m_DuplicateSTags = null;				// temporary used while parsing the free text and looking up the FSM. Key -> DuplicateRecognizedSTKey; value -> array
		#endregion
		
		// Constructor
		public TermsRecognizer(WordsHash ws)
		{
			// parameter must be given
			if (ws == null)
			{
				// Without a WordsHash the constructor returns early and leaves all collections
				// null.
				STLogger.LogMessage( STHandler.GetResourceString("Error059") );
				return;
			}

			// allocation
			try
			{
				m_WordsArray = new ArrayList();
				m_RegExpRecognizers = new Hashtable();
				m_DuplicateSTags = new Hashtable();
			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error060") + ex.ToString() );
				return;
			}

			m_WordsHash = ws;
		}

		~TermsRecognizer()
		{
			// dispose 
			RemoveDuplicateSTagsDetails();
			m_WordsArray.Clear();
		}

		// Adds words to WordsArray while parsing paragraph
		// Word - last word that had been read from text
		private void AddWord(string sWord, int iStartPosition)
		{
			// parameters must be specified			
			if (sWord == null)
			{
				// Words keep their original case here; RecognizeTerm lower-cases them for the term
				// lookup, while regular expressions see them as written.
				STLogger.LogMessage( STHandler.GetResourceString("Error061") );
				return;
			}

			try
			{
				// simple add
				m_WordsArray.Add(new ParagraphWord(sWord, iStartPosition));
			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error062") + ex.ToString() );
			}
		}

		// Removes duplicate STags details
		// this method is performed after paragraph has been parsed
		// since we do not need data stored in this data structure like doesn't need to be stored.
		private void RemoveDuplicateSTagsDetails()
		{
			// The lists are cleared in place before the table is emptied, so an ArrayList returned
			// earlier by GetDuplicateSTDetails is emptied too and must be read before the next
			// RecognizeTerm call.
			try
			{
				// temp STag 
				DictionaryEntry de;

				IDictionaryEnumerator en = m_DuplicateSTags.GetEnumerator();
				while(en.MoveNext()) 
				{
					de = (DictionaryEntry)en.Current;

					// clear a given arraylist
					((ArrayList)de.Value).Clear();
				}
			
				// and remove the entire hash
				m_DuplicateSTags.Clear();
			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error063") + ex.ToString() );
			}
		}

		// Adds recognized STag
		private void AddRecognizedTag(ref ArrayList STags, int iTypeNumber, string sID, int iNamespaceNumber, int iStartPosition, int iTermLength)
		{
			ArrayList DuplicateSTAL;

			try
			{
				// Hits are grouped by namespace, start and length. The first hit for a span
				// becomes the RecognizedTag in STags; later hits with another type or ID only join
				// the list. For example, a word that is both a customer and a contact in one
				// namespace gives one tag with both entries in its list.
				DuplicateSTAL = (ArrayList)m_DuplicateSTags[new DuplicateRecognizedSTKey(iNamespaceNumber, iStartPosition, iTermLength)];
				// no previous duplicates recognized
				if (DuplicateSTAL == null)
				{
					// create new duplicate
					DuplicateSTAL = new ArrayList();
					m_DuplicateSTags.Add(new DuplicateRecognizedSTKey(iNamespaceNumber, iStartPosition, iTermLength), DuplicateSTAL);

					// insert unique recognized STag to comming STags arraylist
					STags.Add(new RecognizedTag(iTypeNumber, sID, iNamespaceNumber, iStartPosition, iTermLength));
				}
				// Every hit, the first included, is listed, so the list holds all candidates for
				// the tag's span.
				DuplicateSTAL.Add(new DuplicateRecognizedSTDetails(iTypeNumber, sID));
			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error064") + ex.ToString() );
			}
		}

		// Adds new regular expression
		internal void AddRegExpRecognizer(string sPattern, string sNamespaceName)
		{
			// parameters must be specified
			if (sPattern == null)
			{
				// A null or empty pattern or namespace name is logged and nothing is registered.
				STLogger.LogMessage( STHandler.GetResourceString("Error065") );
				return;
			}

			// check preconditions
			if (sPattern.Length == 0)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error066") );
				return;
			}

			// check parameter
			if (sNamespaceName == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error067") );
				return;
			}

			if (sNamespaceName.Length == 0)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error068") );
				return;
			}

			// retrieve namespace number
			int iNamespaceNumber = m_WordsHash.GetNamespaceNumber(sNamespaceName);
			// An unknown namespace is registered in the shared WordsHash first, so it stays
			// registered even if the pattern below fails to compile.
			if (iNamespaceNumber == 0) iNamespaceNumber = m_WordsHash.AddNamespace(sNamespaceName);

			try
			{
				// The keywords EMAIL and URL, compared case-sensitively, select the built-in
				// patterns; any other text is used as the pattern itself.
				if (sPattern.Equals("EMAIL"))
				{
					sPattern = m_csEMAIL_Pattern;
				}
				else if (sPattern.Equals("URL"))
				{
					sPattern = m_csURL_Pattern;
				}

				// create new regex
				Regex r = new Regex(sPattern, RegexOptions.Compiled);

				// add to command hash for this namespace
				m_RegExpRecognizers.Add(r, iNamespaceNumber);

			}
			catch (Exception ex)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error069") + ex.ToString() );
			}
		}

		// Parses a paragraph, adds words to the ArrayList
		// Uses instance of this class to parse, since the recognition is heavely weighted with
		// shared memory modifications; reentrant cannot be used since the whole equipment would be too heavely
		// added (6-8 parameters for each state)
		private void ParseParagraph(string sParagraph)
		{
			// parameter must be specified
			if (sParagraph == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error070") );
				return;
			}


			// Initial state
			FSM_State eState = FSM_State.BEGIN;

			// remove any data stored from previous paragraph parsing 
			m_WordsArray.Clear();

			// find all words
			int i = 0, iStartPosition = 0;
			// Same state machine as TermsParser.ParseTerm, except that each word is stored with
			// the offset of its first character and is not lower-cased. Assuming a space is a
			// delimiter, "Hi there" gives ("Hi", 0) and ("there", 3).
			for (; i < sParagraph.Length; i++) 
			{
				// extract character
				char c = sParagraph[i];

				// Initial position: Beginning of the word
				// BEGIN, DELIMITER, CHARACTER, ONECHARACTERWORD
				if (ParserSettings.IsDelimiter(c)) 
				{
					switch (eState) 
					{
						case FSM_State.BEGIN: 
							eState = FSM_State.DELIMITER; 
							iStartPosition = i + 1;
							break;	// word BEGIN hasn't started yet
						case FSM_State.DELIMITER: 
							iStartPosition = i + 1;
							break;	
						case FSM_State.CHARACTER:
							// The run's offset is iStartPosition, the character after the last
							// delimiter or one-character word.
							AddWord(sParagraph.Substring(iStartPosition, i - iStartPosition), iStartPosition); 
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
							// A one-character word gets its own offset i.
							AddWord(sParagraph.Substring(i, 1), i);
							eState = FSM_State.ONECHARACTERWORD; 
							iStartPosition = i + 1; 
							break;	// BEGIN of the PREVIOUS word was found
						case FSM_State.CHARACTER: 
							AddWord(sParagraph.Substring(iStartPosition, i - iStartPosition), iStartPosition);
							AddWord(sParagraph.Substring(i, 1), i); 
							eState = FSM_State.ONECHARACTERWORD; 
							iStartPosition = i + 1; 
							break;
						case FSM_State.DELIMITER: 
							AddWord(sParagraph.Substring(i, 1), i);
							eState = FSM_State.ONECHARACTERWORD; 
							iStartPosition = i + 1; 
							break;
						case FSM_State.ONECHARACTERWORD: 
							AddWord(sParagraph.Substring(i, 1), i);
							iStartPosition = i + 1; 
							break;
					}
				} 
				else 
				{
					switch (eState) 
					{
						case FSM_State.BEGIN:
							eState = FSM_State.CHARACTER;	// beginning of the word we are actually searching for
							break;	// BEGIN of the PREVIOUS word was found
						case FSM_State.DELIMITER: 
							eState = FSM_State.CHARACTER;	// BEGIN of the word we are actually searching for
							break;
						case FSM_State.ONECHARACTERWORD:
							eState = FSM_State.CHARACTER;	// BEGIN of the PREVIOUS word was found
							break;
					}
				}
			}

			switch (eState) 
			{
					// CHARACTER is the only state that needs to be closed; other states signal regular closing
				case FSM_State.CHARACTER: 
					AddWord(sParagraph.Substring(iStartPosition, i - iStartPosition), iStartPosition);
					break;
			}

		}

		// Returns hashtable with duplicate tags - it's needed to get coresponding data (e.g. namespace name, ...)
		public ArrayList GetDuplicateSTDetails(RecognizedTag RT)
		{
			// Returns the list filled by AddRecognizedTag for the tag's span during the latest
			// RecognizeTerm call, or null when no hit was recorded for that span; the next call
			// empties the list.
			return (ArrayList)m_DuplicateSTags[new DuplicateRecognizedSTKey(RT.NamespaceNumber, RT.StartPosition, RT.TermLength)];
		}

		// Recognize terms and insert STags into the STags arraylist
		// Returns true if at least one tag had been found in the paragraph
		public bool RecognizeTerm(string sParagraph, ref ArrayList STags)
		{
			// parameter must be specified
			if (sParagraph == null)
			{
				// Null input is logged and reported as no tags found.
				STLogger.LogMessage( STHandler.GetResourceString("Error071") );
				return false;
			}

			// parameter must be specified
			if (STags == null)
			{
				STLogger.LogMessage( STHandler.GetResourceString("Error072") );
				return false;
			}

			// remove old duplicate ST info
			RemoveDuplicateSTagsDetails();

			// get paragraph - parse it words; store them in the temp WordsArray ...  mark all terms that are matched
			ParseParagraph(sParagraph);

			// no words found
			if (m_WordsArray.Count == 0) return false;

			// and now for parsing details
			STags.Clear();

			// enumerate all words
			IEnumerator enWa = m_WordsArray.GetEnumerator();
			string csWord = "";

			// hashes
			Hashtable htWordEntryDetails, htPotentialTerms;
			DictionaryEntry de, dePotentialTerm, deEntry;
			ArrayList alRemoveKeys = null;

			// entry detail keys
			EntryDetailsKey edk, edkTemp;

			// recognize terms while extracting them one word at a time
			try
			{
				// keeps all potential terms   where key = EntryDetailsKey and value = TermData
				htPotentialTerms = new Hashtable();
				alRemoveKeys = new ArrayList();
				// Single pass over the words. htPotentialTerms maps the key of the last matched
				// word of each partly matched term to its TermData; each word extends, completes
				// or drops those chains and may start new ones.
				while (enWa.MoveNext())
				{	
					// extract all words from paragraph
					// get all word details - for multi-word terms, ID can be the same
					csWord = ((ParagraphWord)enWa.Current).Word.ToLower();
				
					// get all word entry details for a given word
					htWordEntryDetails = m_WordsHash.GetWordEntryDetails(csWord);

					// now induce all words that are considered recognized potential terms
					if (htWordEntryDetails == null) 
					{
						// this is the 1.end of the current state N of the FSM
						htPotentialTerms.Clear();
					}
					else
					{
						// either this is the first word found or new node of the FSM
						IDictionaryEnumerator edhEnumer;

						// With no chain in progress, only entries where this word is the first
						// word of a term matter; a word met at a later position of a term is
						// ignored.
						if (htPotentialTerms.Count == 0)
						{
							// ...if it is a one word term, add it instantly to STags
							edhEnumer = htWordEntryDetails.GetEnumerator();
							while (edhEnumer.MoveNext())  
							{
								// Each key names a term by type, ID and namespace plus this word's
								// position in it; the value is the term's word count.
								de = (DictionaryEntry)edhEnumer.Current;
								edk = (EntryDetailsKey)de.Key;
								
								// extract word position in given term; first word
								if (edk.WordPosition == 1)
								{
									// one word term
									if((int)de.Value == 1)
									{
										// 2.end: the transition leads to a terminal state
										AddRecognizedTag(ref STags, edk.TypeNumber, edk.ID, edk.NamespaceNumber, ((ParagraphWord)enWa.Current).StartPosition, csWord.Length);
									}
									// multi term
									else
									{
										// 1.add new node for chaining multi-word terms
										htPotentialTerms.Add(new EntryDetailsKey(edk.TypeNumber, edk.ID, edk.NamespaceNumber, edk.WordPosition), new TermData((int)de.Value, ((ParagraphWord)enWa.Current).StartPosition));
									}
								}
							}
						}
						else
						{
							// Chains this word does not continue or completes are collected and removed after
							// the loop, because removing from a Hashtable while enumerating it
							// throws.
							alRemoveKeys.Clear();

							// check previously found hash table words if they contain the same entry + 1 (position for word found in multi-word term)
							edhEnumer = htPotentialTerms.GetEnumerator();

							// Every chain in progress is tested against this word.
							while (edhEnumer.MoveNext())
							{
								// get next potential term
								dePotentialTerm = (DictionaryEntry)edhEnumer.Current;
	
								// get its key + 1 (the next potential word we are looking for that would confirm existence of the multi-word term)
								edk = (EntryDetailsKey)dePotentialTerm.Key;
								// A chain at position p needs this word to carry the key with the
								// same type, ID and namespace at p + 1. If p + 1 equals the word
								// count, the term is complete and its tag runs from the first
								// word's offset to this word's end: "new" at 10 and "york" at 14
								// give 14 + 4 - 10 = 8, delimiters included. Otherwise the stored
								// key's position is raised in place so the next word is checked
								// for p + 2.
								edkTemp = new EntryDetailsKey(edk.TypeNumber, edk.ID, edk.NamespaceNumber, edk.WordPosition + 1);

								// check if we we have found the specified next term
								if (htWordEntryDetails.ContainsKey(edkTemp))
								{

									// yes - if by any chance this is the last term to look at ...
									if(((TermData)dePotentialTerm.Value).TermLength == edk.WordPosition + 1)
									{
										// ... then the term has been recognized
										AddRecognizedTag(ref STags, edk.TypeNumber, edk.ID, edk.NamespaceNumber, ((TermData)dePotentialTerm.Value).StartPosition, 
											((ParagraphWord)enWa.Current).StartPosition + csWord.Length - ((TermData)dePotentialTerm.Value).StartPosition);
										// a completed chain is removed like a broken one
										alRemoveKeys.Add(edk);
									}
									// ... else adjust position
									else
									{
										// store recognized term position
										// detect next word
										edk.WordPosition += 1;
									}
								}
								else
								{
									// collect keys to be removed
									alRemoveKeys.Add(edk);
								}
							}

							// remove unimportant nodes
							foreach (object o in alRemoveKeys)
							{
								// A chain broken by a non-matching word or completed is dropped
								// and is never resumed later.
								htPotentialTerms.Remove(o);
							}

							// discover the next node of the FSM 
							// 1 or n new potential terms can be discovered
							// (1.chaining existing terms and 2.discovering new ones)
							edhEnumer = htWordEntryDetails.GetEnumerator();

							// This word can also start new terms while other chains continue, so
							// overlapping candidates, such as a term beginning inside another, are
							// followed together.
							while (edhEnumer.MoveNext()) 
							{
								deEntry = (DictionaryEntry)edhEnumer.Current;
								edk = (EntryDetailsKey)deEntry.Key;

								// collect only terms where key = WordPosition = [1]
								// since the transition to the new node look to this letter
								if (edk.WordPosition == 1)
								{
									// 2. + end scenario confirmation
									if((int)deEntry.Value == 1)
									{
										// A one-word term completes at once, with the word's own
										// offset and length.
										AddRecognizedTag(ref STags, edk.TypeNumber, edk.ID, edk.NamespaceNumber, ((ParagraphWord)enWa.Current).StartPosition, csWord.Length);
									}
									// 1. add new node for chaining multi-word terms
									else
									{
										// A multi-word term starts a chain at position 1 with its
										// word count and this word's offset.
										htPotentialTerms.Add(new EntryDetailsKey(edk.TypeNumber, edk.ID, edk.NamespaceNumber, edk.WordPosition), new TermData((int)deEntry.Value, ((ParagraphWord)enWa.Current).StartPosition));
									}
								}
								
							}
						}
					}
				}

				// paragraph has been parsed - dispose all imediate data structures
				htPotentialTerms.Clear();
				// Chains end with the paragraph; a term whose last words are missing yields no
				// tag.
				alRemoveKeys.Clear();
				IDictionaryEnumerator en;

				// recognize regular expressions
				en = m_RegExpRecognizers.GetEnumerator();

				// Every registered expression is tried on every word.
				while (en.MoveNext()) 
				{
					// get regular expression
					Regex r = (Regex)en.Key;

					// walk through the words of the paragraph again
					enWa.Reset();

					// now recognize all previously extracted words
					while (enWa.MoveNext()) 
					{
						// Matching runs on single words, so a pattern can only match text that
						// ParseParagraph kept inside one word.
						csWord = ((ParagraphWord)enWa.Current).Word;
						Match m = r.Match(csWord);
						if (m.Success)
						{
							// Regex hits carry type 0, the matched word itself as ID, and the
							// expression's namespace; a hit with the same namespace and span as an
							// earlier one only joins its duplicate list.
							AddRecognizedTag(ref STags, 0, csWord, (int)en.Value, ((ParagraphWord)enWa.Current).StartPosition, csWord.Length);
						}
					}
				}
	
				// return the status of the operation ...
				if (STags.Count == 0) return false;
			}
			catch (Exception ex)
			{
				// Any exception ends recognition with false, even though STags may already hold
				// tags added before it.
				STLogger.LogMessage( STHandler.GetResourceString("Error073") + ex.ToString() );
				return false;
			}

			// ... if at least one SmartTag was found		
			return true;
		}




	}


}
