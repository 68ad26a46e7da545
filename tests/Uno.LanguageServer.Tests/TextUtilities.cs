using System;
using System.Collections.Generic;
using System.Linq;

namespace Uno.LSP.Tests
{
	/// <summary>
	/// Text helpers used by tests to map between offsets and lines.
	/// </summary>
	public static class TextUtilities
	{
		/// <summary>
		/// Get length of each line in the buffer.
		/// Lines are separated by: "\r\n" or '\r' or '\n' or EOF.
		/// Each line does not contain any line break characters.
		/// </summary>
		/// <remarks>
		/// This is a direct copy of http://referencesource.microsoft.com/#System.XML/System/Xml/Schema/XmlSchemaValidator.cs,a6e98b38191561f5
		/// </remarks>
		/// <param name="text">text buffer - must not be null.</param>
		/// <returns>array of line lengths.</returns>
		public static int[] GetLineLengths(this string text)
		{
			// Each length includes its line break; for example "a\r\nb" gives [3, 1] and "a\n"
			// gives [2, 0].
			if (text == null)
				throw new ArgumentNullException();

			if (text.Length == 0)
			{
				return Array.Empty<int>();
			}

			var lineLengths = new List<int>();
			int prev = 0;
			bool lastCarriageReturn = false;

			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\r')
				{
					// A second '\r' in a row closes the previous line, whose length already counts
					// the first '\r', and starts a new one holding this '\r'.
					if (lastCarriageReturn)
					{
						lineLengths.Add(prev);
						prev = 1;
					}
					else
					{
						prev++;
						lastCarriageReturn = true;
					}
				}
				else
				{
					if (text[i] == '\n')
					{
						lastCarriageReturn = false;
						prev++;
						lineLengths.Add(prev);
						prev = 0;
					}
					else
					{
						// A lone '\r' before this character closed its line.
						if (lastCarriageReturn)
						{
							lineLengths.Add(prev);
							prev = 0;
						}
						prev++;
						lastCarriageReturn = false;
					}
				}
			}
			lineLengths.Add(prev);

			// A trailing '\r' ends a line, so an empty last line follows it.
			if (lastCarriageReturn)
			{
				lineLengths.Add(0);
			}

			return lineLengths.ToArray();
		}

		public static bool IsLineBreakChar(this char c)
			=> c == '\r' || c == '\n';


		/// <summary>
		/// Get (start,length) of the line that includes the specific position
		/// </summary>
		/// <param name="position">position in the source text</param>
		/// <param name="sourceText">source text</param>
		/// <returns>tuple with start and length of a line</returns>
		public static Tuple<int, int> GetLineFromPosition(int position, string sourceText)
		{
			// Returns the line around position without its break characters; position must be
			// within the text.
			int start = position;
			int end = position;

			while (start > 0)
			{
				if (IsLineBreakChar(sourceText[start - 1]))
					break;
				start--;
			}

			while (end < sourceText.Length - 1)
			{
				if (IsLineBreakChar(sourceText[end + 1]))
					break;
				end++;
			}

			return Tuple.Create(start, end - start + 1);
		}

		/// <summary>
		/// Lengths must include line breaks, as GetLineLengths gives; an offset past the end
		/// returns 0, not the last line.
		/// </summary>
		public static int GetLineNumber(int start, int[] lineLengths)
		{
			for (int lineNumber = 0; lineNumber < lineLengths.Length; lineNumber++)
			{
				if (start < lineLengths[lineNumber])
				{
					return lineNumber;
				}
				start -= lineLengths[lineNumber];
			}

			return 0;
		}
	}
}
