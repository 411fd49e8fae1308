// Stands in for WIA (Windows Image Acquisition Library 2.0, the COM interop types of the scanner API of
// Windows; the scanner is a device that isn't rebuilt): the members Dispatch.OnXmlScanner and OnScan call.
// It lists one scanner when the environment variable XMLPRINTER_SCANNER_PAGE names an image file, none
// otherwise, and "scans" that image as PNG at its own size; the resolution set on the item is kept, not applied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace WIA
{
	public class DeviceManager
	{
		public DeviceInfos DeviceInfos { get { return new DeviceInfos(); } }
	}

	public class DeviceInfos : IEnumerable
	{
		public IEnumerator GetEnumerator()
		{
			string page = Environment.GetEnvironmentVariable("XMLPRINTER_SCANNER_PAGE");
			List<DeviceInfo> infos = new List<DeviceInfo>();
			if (!String.IsNullOrEmpty(page) && File.Exists(page))
				infos.Add(new DeviceInfo(page));
			return infos.GetEnumerator();
		}
	}

	public class DeviceInfo
	{
		private readonly string page;

		internal DeviceInfo(string page)
		{
			this.page = page;
			Properties = new Properties();
			object name = "Stand-in scanner (" + Path.GetFileName(page) + ")";
			Properties["Name"].set_Value(ref name);
		}

		public Properties Properties { get; private set; }

		public Device Connect()
		{
			return new Device(page);
		}
	}

	public class Properties
	{
		private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();

		public Property this[object index]
		{
			get
			{
				if (!properties.ContainsKey(index.ToString()))
					properties[index.ToString()] = new Property();
				return properties[index.ToString()];
			}
		}
	}

	public class Property
	{
		private object value;

		public object get_Value()
		{
			return value;
		}

		public void set_Value(ref object value)
		{
			this.value = value;
		}
	}

	public class Device
	{
		internal Device(string page)
		{
			Items = new Items(page);
		}

		public Items Items { get; private set; }
	}

	public class Items
	{
		private readonly string page;

		internal Items(string page)
		{
			this.page = page;
		}

		/// <summary>Counted from 1, as in WIA; the one item is the page.</summary>
		public Item this[int index] { get { return new Item(page); } }
	}

	public class Item
	{
		private readonly string page;

		internal Item(string page)
		{
			this.page = page;
			Properties = new Properties();
		}

		public Properties Properties { get; private set; }

		public object Transfer(string formatID)
		{
			return new ImageFile(Image.FromStream(new MemoryStream(File.ReadAllBytes(page))));
		}
	}

	public class ImageFile
	{
		private readonly Image image;

		internal ImageFile(Image image)
		{
			this.image = image;
		}

		public int Width { get { return image.Width; } }

		public int Height { get { return image.Height; } }

		public void SaveFile(string filename)
		{
			image.Save(filename, ImageFormat.Png);
		}
	}

	public static class FormatID
	{
		public const string wiaFormatPNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
	}
}
