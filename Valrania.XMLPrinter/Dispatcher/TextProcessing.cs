/*
 * Splits a run of text into positioned pieces for drawing, with per-character advance widths read
 * from a Windows device context through GDI. The constructor measures the space width, works out
 * from the per-glyph widths whether spaces share one justified width, and reads the clip's X
 * range. GetProcessedText then builds the width list, cuts the text at inserted gaps and trims
 * characters that fall outside the clip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.Lib.Utils;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter.Dispatcher {
	class TextProcessing {

		const double CCA_EQUALS_SIZE_RATIO = 10.0;

		/// <summary>
		/// Tolerance for CcaEquals, one tenth of the em size: with an em size of 20, widths within
		/// 2.0 of each other count as equal.
		/// </summary>
		readonly double CcaEqualsLimit;

		// c and c++ compliant alignments
		[StructLayout( LayoutKind.Sequential )]
		struct ABC {
			public int abcA;				// Lsb
			public uint abcB;				// BlackWidth
			public int abcC;				// Rsb

			public override string ToString() {
				return string.Format( "A={0}, B={1}, C={2}", abcA, abcB, abcC );
			}
		}

		// FORWARD
		[DllImport( "gdi32.dll", EntryPoint = "GetCharABCWidths", CharSet = CharSet.Auto,
			SetLastError = true )]
		static extern bool GetCharABCWidths( IntPtr hdc, uint uFirstChar, uint uLastChar,
			IntPtr lpabc
			);


		readonly IntPtr hDC;
		readonly double emSizeIn96;
		readonly double fontRatio;
		string inner;
		/// <summary>
		/// Specs from the indices string, split on ';' and matched by position to inner; the second
		/// comma-separated item, when present, is an advance width in hundredths of the em size.
		/// </summary>
		readonly string[] glyphs;
		readonly Matrix matrix;
		Matrix invertMatrix;
		readonly double glyphWidthRatio;
		readonly double spaceWidth;
		readonly bool justify;
		readonly double spaceSpacing;

		/// <summary>
		/// MaxValue and MinValue mean no clip, which turns off trimming on that side.
		/// </summary>
		readonly double clipMinX;
		readonly double clipMaxX;

		public TextProcessing(
			IntPtr hDC, double fontRatio, double emSizeIn96,
			string inner, string indices, string clip,
			Matrix matrix
			) {

			this.hDC = hDC;
			this.emSizeIn96 = emSizeIn96;
			this.fontRatio = fontRatio;
			this.inner = inner;
			this.glyphs = indices == null ? null : indices.Split( ';' );
			this.matrix = matrix;
			invertMatrix = null;
			CcaEqualsLimit = emSizeIn96 / CCA_EQUALS_SIZE_RATIO;
			glyphWidthRatio = emSizeIn96 / 100.0;
			// spaceWidth must be set before GetJustifyAndSpacing reads it.
			spaceWidth = GetCharWidthByCharacter( hDC, ' ' ) / fontRatio;
			justify = GetJustifyAndSpacing( out spaceSpacing );
			GetClipBounds( clip, out clipMinX, out clipMaxX );
		}

		public struct OutputInfo {
			public readonly string text;
			public readonly PointF point;
			public readonly double width;
			public readonly bool forcedBreak;

			public OutputInfo( string text, PointF point, double width, bool forcedBreak ) {
				this.text = text;
				this.point = point;
				this.width = width;
				this.forcedBreak = forcedBreak;
			}
		}

		/// <summary>
		/// Yields one piece per stretch of inner between recorded gaps. For "ab" with a gap after
		/// 'a', inner becomes "a b" with widths [wa, gap, wb], giving "a" at origin with width wa
		/// and "b" at origin+wa+gap with width wb.
		/// </summary>
		public IEnumerable<OutputInfo> GetProcessedText( PointF origin ) {
			List<double> advWidths = new List<double>();
			List<int> partSeparators = new List<int>();
			UpdateInnerFillLists( advWidths, partSeparators );
			// Characters without a glyph spec take their font width.
			for ( int i = advWidths.Count; i < inner.Length; i++ ) {
				advWidths.Add( GetCharWidthByCharacter( hDC, inner[i] ) / fontRatio ); // Regardless the provided unicode, this is the best to do.
			}
			double total = 0.0;
			double startingAt = 0;
			int wordStart = 0;
			for ( int i = 0; i < advWidths.Count; i++ ) {
				bool finalIndex = i == advWidths.Count - 1;
				if ( partSeparators.Contains( i ) || finalIndex ) {
					string part = inner.Substring( wordStart, i - wordStart + ( finalIndex ? 1 : 0 ) );
					if ( part != string.Empty ) {
						// The separator at i is left out, but the final piece keeps its last
						// character.
						double width = total - startingAt + ( finalIndex ? advWidths[i] : 0.0 );
						PointF ptf = new PointF( (float)( origin.X + startingAt ), origin.Y );

						// check if inside boundingBox
						if ( clipMinX != double.MaxValue ) {
							// Drops leading characters whose midpoint lies left of clipMinX and
							// moves the start right by each dropped width.
							while ( part != string.Empty ) {
								double x1 = ptf.X + ( GetCharWidthByCharacter( hDC, part[0] ) / fontRatio ) / 2.0;
								if ( x1 < clipMinX ) {
									ptf.X += (float)( GetCharWidthByCharacter( hDC, part[0] ) / fontRatio );
									width -= GetCharWidthByCharacter( hDC, part[0] ) / fontRatio;
									part = part.Substring( 1 );
								} else
									break;
							}
						}
						if ( clipMaxX != double.MinValue ) {
							// Drops trailing characters whose midpoint lies right of clipMaxX.
							while ( part != string.Empty ) {
								double x2 = ptf.X + width - ( GetCharWidthByCharacter( hDC, part[part.Length - 1] ) / fontRatio ) / 2.0;
								if ( x2 > clipMaxX ) {
									width -= GetCharWidthByCharacter( hDC, part[part.Length - 1] ) / fontRatio;
									part = part.Substring( 0, part.Length - 1 );
								} else
									break;
							}
						}
						// end check

						if ( part != string.Empty )
							yield return new OutputInfo( part, ptf, width, !finalIndex );
					}
					wordStart = i + 1;
					startingAt = total + advWidths[i];
				}
				total += advWidths[i];
			}
		}

		/// <summary>
		/// Builds advWidths from the glyph specs. Where a spec width exceeds the font width, the
		/// excess becomes an inserted space. Only the "space added" branch records a separator; an
		/// excess that matches a plain or justified space stays inside the same piece.
		/// </summary>
		void UpdateInnerFillLists( List<double> advWidths, List<int> partSeparators ) {
			if ( glyphs == null )
				return;
			StringBuilder sb = new StringBuilder( inner );
			int addedSpaces = 0;
			for ( int i = 0; i < glyphs.Length; i++ ) {
				string[] specs = glyphs[i].Split( ',' );
				double originalAdvWidth = GetCharWidthByCharacter( hDC, inner[i] ) / fontRatio;
				if ( specs.Length >= 2 && specs[1] != string.Empty ) {
					double newAdvWidth = Conversion.Double2Double( specs[1] ) * glyphWidthRatio;
					if ( inner[i] != ' ' && ( ( justify && CcaEquals( newAdvWidth, originalAdvWidth + spaceSpacing ) ) || CcaEquals( newAdvWidth, originalAdvWidth + spaceWidth ) ) ) {
						// space absorved
						advWidths.Add( originalAdvWidth );
						advWidths.Add( newAdvWidth - originalAdvWidth );
						// The index is offset by the spaces already inserted, because sb grows
						// while inner[i] still indexes the original text.
						sb.Insert( i + ( ++addedSpaces ), ' ' );
					}
					else if ( justify && inner[i] == ' ' && CcaEquals( newAdvWidth, spaceSpacing ) ) {
						// space to justify, no action
						advWidths.Add( newAdvWidth );
					} else if ( !CcaEquals( newAdvWidth, originalAdvWidth ) && newAdvWidth > originalAdvWidth ) {
						// space added
						advWidths.Add( originalAdvWidth );
						advWidths.Add( newAdvWidth - originalAdvWidth );
						sb.Insert( i + ( ++addedSpaces ), ' ' );
						partSeparators.Add( i + addedSpaces );
						// spaces added are not usually round. Uppses!
					} else if ( CcaEquals( newAdvWidth, originalAdvWidth ) ) {
						// space already added
						advWidths.Add( newAdvWidth );
					} else {
						// padding, tracking or partial full justification (LEFT || RIGHT)
						advWidths.Add( newAdvWidth );
					}
				} else
					advWidths.Add( originalAdvWidth );
			}
			if ( addedSpaces != 0 )
				inner = sb.ToString();
		}

		// returns justify
		bool GetJustifyAndSpacing( out double spaceSpacing ) {
			// The text counts as justified when every space whose width differs from the space
			// width shares one width within tolerance. With spaceWidth 5 and tolerance 2, spaces
			// of 8 and 9 return true with spacing 8, and spaces of 8 and 12 return false.
			if ( glyphs == null ) {
				spaceSpacing = spaceWidth;
				return true;
			}
			bool justify = true;
			spaceSpacing = 0.0;
			for ( int i = 0; justify && i < glyphs.Length; i++ ) {
				if ( inner[i] == ' ' ) {
					string[] specs = glyphs[i].Split( ',' );
					double newAdvWidth;
					if ( specs.Length >= 2 && specs[1] != string.Empty )
						newAdvWidth = Conversion.Double2Double( specs[1] ) * glyphWidthRatio;
					else
						newAdvWidth = GetCharWidthByCharacter( hDC, inner[i] ) / fontRatio;
					if ( !CcaEquals( newAdvWidth, spaceWidth ) ) {
						if ( spaceSpacing == 0.0 )
							spaceSpacing = newAdvWidth;
						else if ( !CcaEquals( newAdvWidth, spaceSpacing ) )
							justify = false;
					}
				}
			}
			if ( justify && spaceSpacing == 0.0 )
				spaceSpacing = spaceWidth;
			return justify;
		}

		/// <summary>
		/// Takes each whitespace-separated token that contains a comma as an x,y pair and keeps the
		/// extreme x values, so "0,0 100,0 100,50 0,50" gives 0 and 100.
		/// </summary>
		static void GetClipBounds( string clip, out double clipMinX, out double clipMaxX ) {
			clipMinX = double.MaxValue;
			clipMaxX = double.MinValue;
			if ( clip != null ) {
				string[] rect = clip.ToLower().Split( new char[] { ' ', '\t', '\n', '\r' } );
				for ( int i = 0; i < rect.Length; i++ ) {
					string item = rect[i];
					int indexPoint = item.IndexOf( ',' );
					if ( indexPoint != -1 ) {
						string[] point = item.Split( ',' );
						double x = Conversion.Double2Double( point[0] );
						clipMinX = Math.Min( clipMinX, x );
						clipMaxX = Math.Max( clipMaxX, x );
					}
				}

			}
		}

		double GetSizeFromMatrix( double size ) {
			if ( matrix == null )
				// default transformation
				return size;
			if ( invertMatrix == null ) {
				invertMatrix = matrix.Clone();
				invertMatrix.Invert();
			}
			PointF[] pts = { new PointF( ( float )size, 0 ) };
			invertMatrix.TransformPoints( pts );
			return new Vector( pts[0] ).Length;
		}

		static int GetCharWidthByCharacter( IntPtr hDC, char c ) {
			ABC[] abc = new ABC[1];
			// Pinning lets GDI write the ABC record into the array; the handle is freed even when
			// the call throws.
			GCHandle gch = GCHandle.Alloc( abc, GCHandleType.Pinned );
			IntPtr p;
			try {
				p = Marshal.UnsafeAddrOfPinnedArrayElement( abc, 0 );
				if ( !GetCharABCWidths( hDC, c, c, p ) )
					throw new Win32Exception( Marshal.GetLastWin32Error() );
			} finally {
				gch.Free();
			}
			ABC size = abc[0];
			// The advance is A + B + C.
			return size.abcA + ( int )size.abcB + size.abcC;
		}

		bool CcaEquals( double d1, double d2 ) {
			return Math.Abs( d1 - d2 ) <= CcaEqualsLimit;
		}
	}
}
