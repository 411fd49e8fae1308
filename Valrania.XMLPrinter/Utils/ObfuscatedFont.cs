using System;
using System.Collections.Generic;
using System.IO;

namespace Valrania.XMLPrinter.Utils
{
   /// <summary>
   /// Simple reader for TrueType fonts which are able to use a cmap table
   /// for mapping character codes to glyph indexes.
   /// 
   /// The TrueType spec. can be found at the Microsoft Typography pages:
   /// http://www.microsoft.com/typography/developers/specs.htm
   ///
   /// The following tables are interpreted:
   /// - cmap: for codepoint -> glyphindex mapping (format 4 only)
   /// - name: for font name
   /// </summary>
   internal class ObfuscatedFont
   {
      private BinaryReader reader = null;
      private byte[] key;
      private int keyIndex;
      private string familyName;
      private string subfamilyName;
      private string allFamilyNames;
      private string allSubfamilyNames;
      private Dictionary<int, char> charMap;

      public string FamilyName
      {
         get { return this.familyName; }
      }

      public string SubfamilyName
      {
         get { return this.subfamilyName; }
      }

      public string AllFamilyNames
      {
         get { return this.allFamilyNames; }
      }

      public string AllSubfamilyNames
      {
         get { return this.allSubfamilyNames; }
      }

      public Dictionary<int, char> CharacterMap
      {
         get { return this.charMap; }
      }

      public ObfuscatedFont(Stream stream, string guid)
      {
         this.reader = new BinaryReader(stream);
         if (guid != null)
         {
            guid = guid.Replace("-", "");
            this.key = new byte[32];
            // Byte c of the key is parsed from hex digits 2g and 2g+1, so the last byte of the
            // guid string becomes key byte 0.
            for (int c = 0, g = 15; c < 16 && g >= 0; c++, g--) this.key[c] = this.GetByte(guid, g);
            // The second half of the key repeats the first, so the 32 stream bytes read while
            // keyIndex runs from 0 to 31 use each guid byte twice.
            for (int c = 0; c < 16; c++) this.key[16 + c] = this.key[c];
            // Only the first 32 bytes read from the stream are XORed; ReadByte sets keyIndex to
            // -1 after the 32nd.
            this.keyIndex = 0;
         }
         else this.keyIndex = -1;
         this.familyName = string.Empty;
         this.subfamilyName = string.Empty;
         this.allFamilyNames = string.Empty;
         this.allSubfamilyNames = string.Empty;
         this.charMap = new Dictionary<int, char>();
      }

      /// <summary>
      /// Reads the complete font and processes the needed tables.
      /// </summary>
      /// <returns>True, if all tables needed are found. False otherwise.</returns>
      public bool Process()
      {
         // Process starts at offset 0 but does not reset keyIndex, so the key is applied
         // correctly only if Process runs first on a new instance.
         reader.BaseStream.Seek(0, SeekOrigin.Begin);
         int found = 0;

         this.ReadULong(); // sfnt table version
         ushort numTables = this.ReadUShort(); // number of tables

         this.ReadUShort(); // SearchRange
         this.ReadUShort(); // EntrySelect
         this.ReadUShort(); // RangeShift

         // Each table record is 16 bytes: tag, checksum, offset and length. Only the offset is
         // used.
         for (int t = 0; t < numTables; t++)
         {
            string tag = this.ReadString(4);
            this.ReadULong();
            ulong off = this.ReadULong();
            this.ReadULong();
            // The record position is saved so the next record is read after a table has been
            // parsed elsewhere in the stream.
            long pos = reader.BaseStream.Position;

            switch (tag)
            {
               case "name":
                  reader.BaseStream.Seek((long)off, SeekOrigin.Begin);
                  if (this.ProcessNameTable(off)) found++;
                  break;

               case "cmap":
                  reader.BaseStream.Seek((long)off, SeekOrigin.Begin);
                  if (this.ProcessCharacterMappingTable(off)) found++;
                  break;
            }

            reader.BaseStream.Seek(pos, SeekOrigin.Begin);
         }

         // Returns true only when both name and cmap tables were parsed; a repeated tag would also
         // be counted.
         return found == 2;
      }

      /// <summary>
      /// Process the character to glyph-index mapping table (if found)
      /// </summary>
      /// <param name="offset">the starting offset of the table</param>
      /// <returns>True, if processed</returns>
      private bool ProcessCharacterMappingTable(ulong offset)
      {
         // Only subtables with platform ID 3 are tried, and the first format 4 subtable found
         // wins.
         this.ReadUShort(); // table version
         ushort encSub = this.ReadUShort(); // number of encoding subtables

         for (int i = 0; i < encSub; i++)
         {
            ushort platform = this.ReadUShort();
            this.ReadUShort(); // platform specific encoding id
            ulong suboff = this.ReadULong();

            if (platform == 3)
            {
               long pos = reader.BaseStream.Position;
               reader.BaseStream.Seek((long)(offset + suboff), SeekOrigin.Begin);
               ushort format = this.ReadUShort();

               DB.Singleton.Log(DB.LOG_INFO, "convert", "Font table format: " + format);
               if (format == 4) // use segmentdelta format
               {
                  ushort length = this.ReadUShort(); // table length
                  this.ReadUShort(); // language
                  // The header stores segCountX2, so it is halved here.
                  ushort segCount = (ushort)(this.ReadUShort() / 2);
                  this.ReadUShort(); // search range
                  this.ReadUShort(); // entry selector
                  this.ReadUShort(); // range shift

                  ushort[] endCount = this.ReadArray<ushort>(segCount);
                  this.ReadUShort(); // reservedPad

                  ushort[] startCount = this.ReadArray<ushort>(segCount);
                  ushort[] idDelta = this.ReadArray<ushort>(segCount);
                  ushort[] idRangeOffset = this.ReadArray<ushort>(segCount);
                  // Bytes left for the glyph ID array: length minus 16 header bytes minus four
                  // arrays of segCount ushorts (8 * segCount bytes), halved to a count of ushorts.
                  // A negative result becomes an empty array.
                  int arrayLength = (length - 8 * segCount - 16) / 2;
                  ushort[] array = this.ReadArray<ushort>(Math.Max(arrayLength, 0));

                  for (int j = 0; j < segCount; j++)
                  {
                     for (int k = startCount[j]; k <= endCount[j]; k++)
                     {
                        int code = 0;
                        if (idRangeOffset[j] == 0)
                        {
                           // The map goes from glyph index to character code. With idDelta 65507
                           // and k 65, (65507 + 65) % 65536 gives glyph 36, which maps to 'A'.
                           code = (idDelta[j] + k) % 65536;
                        }
                        else
                        {
                           // idRangeOffset is a byte offset from its own entry, which lies
                           // segCount - j ushorts before the trailing array; out-of-range indices
                           // are skipped. A glyph other than 0 is moved by idDelta.
                           int index = idRangeOffset[j] / 2 + k - startCount[j] - (segCount - j);
                           if (index < 0 || index >= array.Length) continue;
                           code = array[index];
                           if (code != 0) code = (code + idDelta[j]) % 65536;
                        }

                        // The first character found for a glyph is kept when several characters
                        // share one glyph.
                        if (!this.charMap.ContainsKey(code))
                        {
                           this.charMap[code] = (char)k;
                        }
                     }
                  }

                  return true;
               }
               else reader.BaseStream.Seek(pos, SeekOrigin.Begin);
            }
         }

         DB.Singleton.Log(DB.LOG_WARNING, "convert", "Unsupported font table format");
         return false;
      }

      /// <summary>
      /// Processes the table containing the names of the fonts (if found)
      /// </summary>
      /// <param name="offset">the starting offset of the table</param>
      /// <returns>True, if processed</returns>
      private bool ProcessNameTable(ulong offset)
      {
         this.ReadUShort(); // table format
         ushort count = this.ReadUShort();
         // String offsets in each record are relative to the storage area, so that base is added
         // to the table offset once.
         offset += this.ReadUShort(); // string storage offset

         for (int i = 0; i < count; i++)
         {
            ushort platform = this.ReadUShort();
            this.ReadUShort(); // encoding
            ushort language = this.ReadUShort();
            ushort name = this.ReadUShort();
            ushort length = this.ReadUShort();
            ushort curoff = this.ReadUShort();

            // Only Windows platform names (ID 3) are decoded, as UTF-16 big endian.
            if (name != 1 && name != 2) continue; // name 1 contains the font name, name 2 the subfamily name

            if (platform == 3)
            {
               long pos = reader.BaseStream.Position;
               reader.BaseStream.Seek((long)(offset + curoff), SeekOrigin.Begin);
               byte[] buff = new byte[length];
               reader.Read(buff, 0, length);
               reader.BaseStream.Seek(pos, SeekOrigin.Begin);

               string str = System.Text.Encoding.BigEndianUnicode.GetString(buff);

               if (name == 1)
               {
                  this.allFamilyNames += (allFamilyNames == "" ? "" : ", ") + language + ":" + str;
                  // Language 1033 is the name shown in FamilyName. If it is missing, FamilyName
                  // stays empty, though AllFamilyNames still lists the others.
                  if (language == 1033) familyName = str;
               }
               if (name == 2)
               {
                  this.allSubfamilyNames += (allSubfamilyNames == "" ? "" : ", ") + language + ":" + str;
                  if (language == 1033) subfamilyName = str;
               }
            }
         }

         return true;
      }

      /// <summary>
      /// Read a string from the stream
      /// </summary>
      /// <param name="length">The byte count which should be read</param>
      /// <returns>The resulting string</returns>
      private string ReadString(int length)
      {
         string ret = "";
         for (int i = 0; i < length; ++i)
         {
            byte b = this.ReadByte();
            // Each byte maps straight to a char, which is enough for ASCII table tags.
            ret += (char)b;
         }
         return ret;
      }

      /// <summary>
      /// Read an array of values from a stream
      /// </summary>
      /// <typeparam name="T">The data type of the values</typeparam>
      /// <param name="count">The count of values which should be read</param>
      /// <returns>The resulting array</returns>
      private T[] ReadArray<T>(int count)
      {
         T[] array = new T[count];
         if (typeof(T) == typeof(ushort))
         {
            for (int i = 0; i < count; i++) array[i] = (T)(object)this.ReadUShort();
         }
         else if (typeof(T) == typeof(ulong))
         {
            for (int i = 0; i < count; i++) array[i] = (T)(object)this.ReadULong();
         }
         else if (typeof(T) == typeof(byte))
         {
            for (int i = 0; i < count; i++) array[i] = (T)(object)this.ReadByte();
         }
         return array;
      }

      /// <summary>
      /// Obfuscate reader for byte strings.
      /// The readers may obfuscate byte strings from the stream using the GUID.
      /// </summary>
      /// <returns>The byte read</returns>
      private byte ReadByte()
      {
         byte val = this.reader.ReadByte();
         if (this.keyIndex != -1)
         {
            val = (byte)(val ^ this.key[this.keyIndex++]);
            if (this.keyIndex >= 32) this.keyIndex = -1;
         }
         return val;
      }

      /// <summary>
      /// Read a unsigned two byte integer from the stream
      /// </summary>
      /// <returns>The value read</returns>
      private ushort ReadUShort()
      {
         ushort val = 0;
         for (int bh = 0; bh < 2; bh++)
         {
            byte b = this.ReadByte();
            // Big endian: the first byte becomes the high byte.
            val |= (ushort)(b << (1 - bh) * 8);
         }
         return val;
      }

      /// <summary>
      /// Read a unsigned four byte integer from the stream
      /// </summary>
      /// <returns>The value read</returns>
      private ulong ReadULong()
      {
         ulong val = 0;
         for (int bh = 0; bh < 4; bh++)
         {
            byte b = this.ReadByte();
            val |= (uint)(b << (3 - bh) * 8);
         }
         return val;
      }

      /// <summary>
      /// Calculates a byte value from a part of a guid (i.e. 2 chars of a guid)
      /// </summary>
      /// <param name="guid">The complete GUID</param>
      /// <param name="index">The index of the guid byte</param>
      /// <returns>The calulated byte</returns>
      private byte GetByte(string guid, int index)
      {
         return byte.Parse(guid.Substring(index * 2, 2), System.Globalization.NumberStyles.HexNumber);
      }

      public void SaveToFile(string file)
      {
         reader.BaseStream.Seek(0, SeekOrigin.Begin);
         this.keyIndex = this.key != null ? 0 : -1;
         FileStream fs = System.IO.File.Create(file);
         try
         {
            do
            {
               fs.WriteByte(this.ReadByte());
            } while (this.keyIndex >= 0);
            int len = (int)(reader.BaseStream.Length - reader.BaseStream.Position);
            byte[] b = reader.ReadBytes(len);
            fs.Write(b, 0, b.Length);
            fs.Flush();
         }
         finally
         {
            fs.Close();
            fs.Dispose();
         }
      }
   }
}
