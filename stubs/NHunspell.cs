// Stands in for NHunspell (Hunspell for .NET: its Hunspell class), which is not served and whose native
// part is Windows-only. It hands on to the served package WeCantSpell.Hunspell.
using System;
using System.Collections.Generic;
using System.Linq;
using WeCantSpell.Hunspell;

namespace NHunspell
{
	public class Hunspell : IDisposable
	{
		private readonly WordList wordList;

		public Hunspell(string affFile, string dictFile)
		{
			wordList = WordList.CreateFromFiles(dictFile, affFile);
		}

		public bool Spell(string word)
		{
			return wordList.Check(word);
		}

		public List<string> Suggest(string word)
		{
			return wordList.Suggest(word).ToList();
		}

		public void Dispose()
		{
		}
	}
}
