/*
 * Parses an HTTP date string into local time. The string is split into up to eight number or word
 * tokens, and fields are then picked by token position. When a word is the second token, as in
 * "Sun Nov 6 08:49:37 1994", month precedes day and the year comes last. Otherwise tokens read
 * weekday, day, month, year, hour, minute, second, as in "Sun, 06 Nov 1994 08:49:37 GMT".
 */
using System;
using System.Globalization;

namespace QuasaRo.Common.Lib.Web
{
	public static class HttpDateParse
	{
		/// <summary>
		/// Returns false, with dtOut left at its default, when fewer than four tokens are read, an
		/// unknown word appears, or a field is out of range. Characters other than ASCII letters
		/// and digits only separate tokens.
		/// </summary>
		public static bool ParseHttpDate(string dateString, out DateTime dtOut)
		{
			int nIndex = 0, nStage = 0, nYear = -1;
			bool bDay = false;
			// Holds one slot per token. Scanning stops after the eighth token, so any later text
			// is ignored.
			int[] vals = new int[8];
			char[] lpszDate = dateString.ToCharArray();
			dtOut = new DateTime();
			while (nIndex < dateString.Length && nStage < 8)
			{
				// read number
				if (lpszDate[nIndex] >= '0' && lpszDate[nIndex] <= '9')
				{
					vals[nStage] = 0;
					do
					{
						vals[nStage] *= 10;
						vals[nStage] += lpszDate[nIndex] - '0';
						nIndex++;
					} while (nIndex < dateString.Length && lpszDate[nIndex] >= '0' && lpszDate[nIndex] <= '9');
					nStage++;
				}
				else if ((lpszDate[nIndex] >= 'A' && lpszDate[nIndex] <= 'Z') || (lpszDate[nIndex] >= 'a' && lpszDate[nIndex] <= 'z')) // read word
				{
					// nYear keeps the slot of the last word seen. It later decides whether the
					// year is read from slot 6 or slot 7.
					vals[nStage] = MapDayMonthToDword(lpszDate, nIndex);
					nYear = nStage;
					if (vals[nStage] == -999)
					{
						if (!bDay)
						{
							return false;
						}
						else if (nStage == 6)
						{
							// handle case of RFC 850 date format (so really it's not -999)
						}
						else
						{
							return false;
						}
					}
					// A word in slot 1 marks the month-first layout.
					if (nStage == 1)
					{
						bDay = true;
					}
					do
					{
						nIndex++;
					} while (nIndex < dateString.Length && ((lpszDate[nIndex] >= 'A' && lpszDate[nIndex] <= 'Z') || (lpszDate[nIndex] >= 'a' && lpszDate[nIndex] <= 'z')));
					nStage++;
				}
				// skip unknown character
				else
				{
					nIndex++;
				}
			}

			int nDay, nMonth, nYr, nHr, nMin, nSec;

			if (bDay)
			{
				nDay = vals[2];
				nMonth = vals[1];
				nHr = vals[3];
				nMin = vals[4];
				nSec = vals[5];
				nYr = nYear != 6 ? vals[6] : vals[7];
			}
			else
			{
				nDay = vals[1];
				nMonth = vals[2];
				nYr = vals[3];
				nHr = vals[4];
				nMin = vals[5];
				nSec = vals[6];
			}

			// Two-digit years pivot at 80: 94 becomes 1994 and 05 becomes 2005.
			if (nYr < 100)
			{
				nYr += nYr < 80 ? 2000 : 1900;
			}

			// Month and day are range-checked against the calendar, so an invalid date returns
			// false.
			if (nStage < 4 || nDay > 31 || nHr > 23 || nMin > 59 || nSec > 59
				|| nMonth < 1 || nMonth > 12 || nDay < 1 || nDay > DateTime.DaysInMonth(nYr, nMonth))
			{
				return false;
			}

			dtOut = new DateTime(nYr, nMonth, nDay, nHr, nMin, nSec, 0);

			if (nYear == 6)
			{
				dtOut = dtOut.ToUniversalTime();
			}

			// A numeric eighth token is added as whole hours. A word starting with G or U maps to
			// -1000 and adds nothing.
			if (nStage > 7 && vals[7] != -1000)
			{
				// adjust by GMT offset
				double dGMToffset;
				dGMToffset = vals[7];
				dtOut = dtOut.AddHours(dGMToffset);
			}
			// An Unspecified value is treated as UTC by ToLocalTime, so the result is always in
			// the machine's local zone.
			dtOut = dtOut.ToLocalTime();

			return true;
		}

		// MapDayMonthToDword
		//
		// purpose - Translate a three character day of week or month string to its
		// corresponding value.
		// 
		// returns -
		// returns -999 on failure.
		// The value of the day or month.
		private static int MapDayMonthToDword(char[] lpszDay, int index)
		{
			// Months map to 1–12 and weekdays to 0–6, with Sunday as 0, so equal values can mean
			// either: "Apr" and "Thu" both give 4. The caller tells them apart by slot position.
			switch (MakeUpper(lpszDay[index]))
			{
				case 'A':
					switch (MakeUpper(lpszDay[index + 1]))
					{
						case 'P':
							return 4;

						case 'U':
							return 8;

						default:
							return -999;
					}

				case 'D':
					return 12;

				case 'F':
					switch (MakeUpper(lpszDay[index + 1]))
					{
						case 'E':
							return 2;

						case 'R':
							return 5;

						default:
							return -999;
					}

				case 'G':
					return -1000;

				case 'J':
					switch (MakeUpper(lpszDay[index + 1]))
					{
						case 'A':
							return 1;

						case 'U':
							switch (MakeUpper(lpszDay[index + 2]))
							{
								case 'L':
									return 7;

								case 'N':
									return 6;

								default:
									return -999;
							}

						default:
							return -999;
					}

				case 'M':
					switch (MakeUpper(lpszDay[index + 1]))
					{
						case 'A':
							switch (MakeUpper(lpszDay[index + 2]))
							{
								case 'R':
									return 3;

								case 'Y':
									return 5;

								default:
									return -999;
							}

						case 'O':
							return 1;
					}

					return -999;

				case 'N':
					return 11;

				case 'O':
					return 10;

				case 'S':
					switch (MakeUpper(lpszDay[index + 1]))
					{
						case 'A':
							return 6;

						case 'E':
							return 9;

						case 'U':
							return 0;

						default:
							return -999;
					}

				case 'T':
					switch (MakeUpper(lpszDay[index + 1]))
					{
						case 'H':
							return 4;

						case 'U':
							return 2;

						default:
							return -999;
					}

				case 'U':
					return -1000;

				case 'W':
					return 3;

				default:
					return -999;
			}
		}

		private static char MakeUpper(char c)
		{
			return Char.ToUpper(c, CultureInfo.InvariantCulture);
		}
	}
}
