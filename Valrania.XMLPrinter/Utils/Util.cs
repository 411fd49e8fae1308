using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Valrania.XMLPrinter.Lib.Utils;

namespace Valrania.XMLPrinter.Utils
{
	/// <summary>
	/// Licence key and computer ID (kept in the settings table), print records, and the helpers for
	/// files and stored secrets.
	/// </summary>
	static class Util
	{
		// Encrypt/Decrypt use this fixed key so that exported .dat files read back on any computer;
		// it keeps secrets out of plain sight, it does not protect them.
		private static readonly byte[] cipherKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("XML Printer stored text"));

		internal static string ComputerID
		{
			get { return (string)DB.Singleton.GetSettings("computerid") ?? String.Empty; }
			set { DB.Singleton.SetSettings("computerid", value); }
		}

		/// <summary>
		/// The licence key. A value is kept only when the registration server confirms it for this
		/// computer; anything else (refusal, no answer, an empty value) stores an empty key.
		/// </summary>
		internal static string Key
		{
			get { return (string)DB.Singleton.GetSettings("licensekey") ?? String.Empty; }
			set
			{
				string confirmed = String.Empty;
				if (!String.IsNullOrEmpty(value))
				{
					try
					{
						byte[] bytes = Encoding.ASCII.GetBytes("key=" + HttpUtility.UrlEncode(value) + "&computerid=" + HttpUtility.UrlEncode(ComputerID));
						HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://registration.example/registration");
						request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
						request.ContentLength = bytes.Length;
						request.Timeout = 30000;
						using (Stream s = request.GetRequestStream())
							s.Write(bytes, 0, bytes.Length);
						using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
						{
							if (response.StatusCode == HttpStatusCode.OK)
								confirmed = value;
						}
					}
					catch (Exception)
					{
					}
				}
				DB.Singleton.SetSettings("licensekey", confirmed);
			}
		}

		/// <summary>
		/// The stored key; masked replaces each character with '*'. The settings page shows it
		/// unmasked because setsettings posts it back to Key.
		/// </summary>
		internal static string GetKey(bool masked)
		{
			return masked ? new string('*', Key.Length) : Key;
		}

		/// <summary>
		/// Records one printed document with the number of FixedPage parts (*.fpage) of its XPS
		/// package.
		/// </summary>
		internal static void RecordPrint(string xpsFile, string version, Settings settings)
		{
			int pages = 0;
			using (ZipArchive zip = new ZipArchive(File.OpenRead(xpsFile)))
			{
				foreach (ZipArchiveEntry entry in zip.Entries)
				{
					if (entry.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
						pages++;
				}
			}
			DB.Singleton.RecordPrint(pages);
		}

		/// <summary>
		/// Asks the browser for a page. Mono 6.8 gives up on a URL before it tries xdg-open, so off
		/// Windows xdg-open is started directly.
		/// </summary>
		internal static void OpenUrl(string url)
		{
			if (Environment.OSVersion.Platform == PlatformID.Unix)
				System.Diagnostics.Process.Start("xdg-open", url);
			else
				System.Diagnostics.Process.Start(url);
		}

		internal static void RemoveBOM(string file)
		{
			byte[] data = File.ReadAllBytes(file);
			if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
			{
				using (FileStream fs = new FileStream(file, FileMode.Create))
					fs.Write(data, 3, data.Length - 3);
			}
		}

		/// <summary>
		/// AES with a fresh IV, which leads the Base64 text.
		/// </summary>
		internal static string Encrypt(string text)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = cipherKey;
				byte[] plain = Encoding.UTF8.GetBytes(text);
				byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
				byte[] result = new byte[aes.IV.Length + cipher.Length];
				aes.IV.CopyTo(result, 0);
				cipher.CopyTo(result, aes.IV.Length);
				return Convert.ToBase64String(result);
			}
		}

		internal static string Decrypt(string text)
		{
			byte[] data = Convert.FromBase64String(text);
			using (Aes aes = Aes.Create())
			{
				aes.Key = cipherKey;
				byte[] iv = new byte[aes.BlockSize / 8];
				Array.Copy(data, iv, iv.Length);
				aes.IV = iv;
				return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
			}
		}

		/// <summary>
		/// The .dat files of exported settings and definitions: the table's JSON, encrypted because it
		/// carries the proxy password.
		/// </summary>
		internal static void SaveJsonDataFile(string file, Hashtable data)
		{
			File.WriteAllText(file, Encrypt(JSON.JsonEncode(data)), Encoding.ASCII);
		}

		internal static Hashtable LoadJsonDataFile(string file)
		{
			return (Hashtable)JSON.JsonDecode(Decrypt(File.ReadAllText(file, Encoding.ASCII)));
		}
	}
}
