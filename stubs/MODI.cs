// Stands in for MODI (Microsoft Office Document Imaging, the COM type library of an Office part that
// isn't rebuilt): the types and members OCR/Modi.cs names. As where Office is absent, creating a
// DocumentClass throws a COMException (class not registered), so ModiOcr.IsModiAvailable() is false.
using System.Collections;
using System.Runtime.InteropServices;

namespace MODI
{
	public class DocumentClass
	{
		public DocumentClass()
		{
			throw new COMException("Microsoft Office Document Imaging is not installed", unchecked((int)0x80040154));
		}

		public Images Images { get { return null; } }
		public void Create(string fileOpen) { }
		public void OCR(MiLANGUAGES langId, bool orientImage, bool straightenImage) { }
		public void Close(bool saveCall) { }
	}

	public interface Images : IEnumerable { }
	public interface Image { Layout Layout { get; } }
	public interface Layout { Words Words { get; } }
	public interface Words : IEnumerable { }
	public interface Word
	{
		string Text { get; }
		Rects Rects { get; }
		MiFont Font { get; }
	}
	public interface Rects
	{
		int Count { get; }
		object this[int index] { get; }
	}
	public interface IMiRect
	{
		int Left { get; }
		int Top { get; }
		int Right { get; }
		int Bottom { get; }
	}
	public interface MiFont
	{
		MiFONT_FAMILY Family { get; }
		MiFONT_FACE_STYLE FaceStyle { get; }
		float FontSize { get; }
	}

	public enum MiLANGUAGES
	{
		miLANG_CHINESE_SIMPLIFIED, miLANG_CHINESE_TRADITIONAL, miLANG_CZECH, miLANG_DANISH,
		miLANG_DUTCH, miLANG_ENGLISH, miLANG_FINNISH, miLANG_FRENCH, miLANG_GERMAN,
		miLANG_GREEK, miLANG_HUNGARIAN, miLANG_ITALIAN, miLANG_JAPANESE, miLANG_KOREAN,
		miLANG_NORWEGIAN, miLANG_POLISH, miLANG_PORTUGUESE, miLANG_RUSSIAN, miLANG_SPANISH,
		miLANG_SWEDISH, miLANG_SYSTEM_DEFAULT, miLANG_TURKISH
	}

	public enum MiFONT_FAMILY
	{
		miFAMILY_COMIC, miFAMILY_COURIER, miFAMILY_SAN_SERIF, miFAMILY_SCRIPT, miFAMILY_SERIF, miFAMILY_TIMES_ROMAN
	}

	public enum MiFONT_FACE_STYLE
	{
		miFACE_STYLE_REGULAR, miFACE_STYLE_BOLD, miFACE_STYLE_ITALIC, miFACE_STYLE_BOLD_ITALIC
	}
}
