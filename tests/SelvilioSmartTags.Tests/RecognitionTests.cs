/*
 * Registers six terms in a WordsHash through TermsParser, among them a bare symbol, two spellings
 * of one name under different types and a term that repeats its own word. TermsRecognizer then
 * tags a sentence, and the test checks the tagged spans, the duplicate lookup and the reverse
 * lookup by row.
 */
using System.Collections;
using Selvilio.SmartTags;
using Xunit;

namespace SelvilioSmartTags.Tests
{
	// TermsParser fills a WordsHash and TermsRecognizer matches a paragraph against it
	public class RecognitionTests
	{
		[Fact]
		public void TermsOfOneAndSeveralWordsAreRecognizedWithTheirSpans()
		{
			WordsHash wh = new WordsHash();
			TermsParser tp = new TermsParser(wh);
			tp.ParseTerm("Fabrikam", "1", "Customers", "ns", "<ID>1</ID><TERM>Fabrikam</TERM>");
			tp.ParseTerm("North Wind Traders", "2", "Customers", "ns", "<ID>2</ID><TERM>North Wind Traders</TERM>");
			tp.ParseTerm("&", "3", "Customers", "ns", "<ID>3</ID><TERM>&amp;</TERM>");
			tp.ParseTerm("Miller", "4", "Customers", "ns", "<ID>4</ID><TERM>Miller</TERM>");
			tp.ParseTerm("miller", "5", "Contacts", "ns", "<ID>5</ID><TERM>miller</TERM>");
			tp.ParseTerm("Walla Walla", "6", "Customers", "ns", "<ID>6</ID><TERM>Walla Walla</TERM>");

			TermsRecognizer tr = new TermsRecognizer(wh);
			ArrayList tags = new ArrayList();
			string sText = "Ask Fabrikam, the North Wind Traders & Miller.";
			// Walla Walla is not in the sentence, so four tags are expected, in sentence order,
			// with the comma and the full stop left out of their spans.
			Assert.True(tr.RecognizeTerm(sText, ref tags));

			Assert.Equal(4, tags.Count);
			Assert.Equal(new string[] { "Fabrikam", "North Wind Traders", "&", "Miller" },
				new string[] { Span(tags, 0, sText), Span(tags, 1, sText), Span(tags, 2, sText), Span(tags, 3, sText) });
			RecognizedTag miller = (RecognizedTag)tags[3];
			// Miller matches row 4 and lower-case row 5 from another type, so matching ignores
			// case and both rows come back; North Wind Traders has only its own row.
			Assert.Equal(2, tr.GetDuplicateSTDetails(miller).Count);
			Assert.Single(tr.GetDuplicateSTDetails((RecognizedTag)tags[1]));
			// Type number, row id and namespace number lead back to the term's text.
			Assert.Equal("North Wind Traders", wh.GetTermByRowDetails(((RecognizedTag)tags[1]).TypeNumber, "2", ((RecognizedTag)tags[1]).NamespaceNumber));

			// a term whose second word repeats its first
			tags = new ArrayList();
			Assert.True(tr.RecognizeTerm("Walla Walla", ref tags));
			// The repeated word still yields a single tag for the whole term.
			Assert.Single(tags);
		}

		/// <summary>
		/// StartPosition and TermLength are used as character offsets into the text given to
		/// RecognizeTerm.
		/// </summary>
		private static string Span(ArrayList tags, int i, string sText)
		{
			RecognizedTag t = (RecognizedTag)tags[i];
			return sText.Substring(t.StartPosition, t.TermLength);
		}
	}
}
