using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Valrania.XMLPrinter.Lib.Utils {
  public class Formula {
    private Literal root;

    #region "constructors"
    /// <summary>
    /// The formula is parsed once. Any parse failure is rethrown as a plain Exception that carries
    /// the formula text and the message of the parser.
    /// </summary>
    public Formula(String formula) {
      try {
        root = ParseLiteral(formula);
      }
      catch (Exception e) {
        throw new Exception("Unable to parse formula:\r\n" + formula + "\r\n\r\nParsing failed with following message:\r\n" + e.Message);
      }
    }
    #endregion

    #region "public operations"
    /// <summary>
    /// True when evaluation reads nodes other than the element itself: any reference other than
    /// {_self}, or any SUM or COUNT.
    /// </summary>
    public bool IsReferencingOther() {
      return root.IsReferencingOther();
    }
    public String Eval(XmlElement element) {
      object result = root.Eval(element);
      // Doubles are formatted invariantly, so 2.5 prints as "2.5" in any culture. Booleans print
      // as "True" or "False".
      if (result is Double)
        return ((Double)result).ToString(NumberFormatInfo.InvariantInfo);

      return result.ToString();
    }
    public override string ToString() {
      // root is null for an empty or whitespace-only formula.
      String result = root == null ? String.Empty : root.ToString();
      return result == null ? String.Empty : result;
    }
    #endregion

    #region "formula parsing"
    /// <summary>
    /// Builds the tree recursively. A top-level operator splits the formula there. Otherwise the
    /// text must be a bracketed sub-formula, a {reference}, a 'string', an upper-case function call
    /// or a number, checked in that order. Line breaks become spaces. Empty text yields null, which
    /// the operator and function constructors reject.
    /// </summary>
    private static Literal ParseLiteral(String formula) {
      // remove whitespace from start/end of formula
      formula = formula.Trim().Replace('\r', ' ').Replace('\n', ' ');

      // check if this is an empty literal
      if (formula.Length == 0)
        return null;

      // check if this is an operator
      int operatorIndex = FindTopLevelOperator(formula);
      if (operatorIndex != -1) {
        // check if this is the & operator
        if (formula[operatorIndex] == '&')
          return new ConcatOperator(ParseLiteral(formula.Substring(0, operatorIndex)), ParseLiteral(formula.Substring(operatorIndex + 1)));

        // check if this is the + operator
        if (formula[operatorIndex] == '+')
          return new PlusOperator(ParseLiteral(formula.Substring(0, operatorIndex)), ParseLiteral(formula.Substring(operatorIndex + 1)));

        // check if this is the - operator
        if (formula[operatorIndex] == '-')
          return new MinusOperator(ParseLiteral(formula.Substring(0, operatorIndex)), ParseLiteral(formula.Substring(operatorIndex + 1)));

        // check if this is the * operator
        if (formula[operatorIndex] == '*')
          return new StarOperator(ParseLiteral(formula.Substring(0, operatorIndex)), ParseLiteral(formula.Substring(operatorIndex + 1)));

        // check if this is the / operator
        if (formula[operatorIndex] == '/')
          return new SlashOperator(ParseLiteral(formula.Substring(0, operatorIndex)), ParseLiteral(formula.Substring(operatorIndex + 1)));

        // check if this is the comparison operator
        if (formula[operatorIndex] == '=' || formula[operatorIndex] == '>' || formula[operatorIndex] == '<')
          return new ComparisonOperator(ParseLiteral(formula.Substring(0, operatorIndex)), ParseLiteral(formula.Substring(operatorIndex + 1)), formula[operatorIndex].ToString( ));
      }
      else {
        // check if this is a sub-formula
        if (formula.StartsWith("("))
          return new PrecedenceOperator(ParseLiteral(formula.Substring(1, FindClosingBracket(formula, 0) - 1)));

        // check if this is a reference literal
        if (formula.StartsWith("{"))
          return new ReferenceLiteral(formula.Substring(1, formula.IndexOf('}') - 1));

        // check if this is a string
        if (formula.StartsWith("'"))
          return new StringLiteral(formula.Substring(1, FindClosingApostrophe(formula, 0) - 1));

        // check if this is a function
        Match functionMatch = new Regex(@"^([A-Z]+)\((.*)\)$").Match(formula);
        // The name must be upper case, and the arguments run to the final ')'. No top-level
        // operator exists at this point, so the whole text is a single call.
        if (functionMatch.Success) {
          if (functionMatch.Groups[1].Value == "SUM")
            return new SumFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "COUNT")
            return new CountFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "ROUND")
            return new RoundFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "NUM")
            return new NumFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "TEXT")
            return new TextFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "LENGTH")
            return new LengthFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "FIND")
            return new FindFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "SUBSTR")
            return new SubstrFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "IF")
            return new IfFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "SPLIT")
            return new SplitFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "MATCHES")
            return new MatchesFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "REGEX")
            return new RegexFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "REPLACE")
            return new ReplaceFunction(functionMatch.Groups[2].Value);
          if (functionMatch.Groups[1].Value == "FORMAT")
            return new FormatFunction(functionMatch.Groups[2].Value);

          // A text that has the shape of a call but an unknown name is an error here rather than
          // falling through to the number check.
          throw new Exception("Unknown function used (" + functionMatch.Groups[1].Value + ")");
        }

        // check if this is a number
        if ((new Regex(@"^-?[0-9,]+(\.[0-9]*)?$")).IsMatch(formula))
          return new NumberLiteral(Double.Parse(formula, NumberFormatInfo.InvariantInfo));
      }

      // Reached by any text that no rule above accepts, such as a bare lower-case word.
      throw new Exception("Unable to parse \"" + formula + "\"");
    }
    /// <summary>
    /// Finds the operator to split at, skipping anything inside brackets, apostrophes and curly
    /// brackets. The first top-level &amp; is returned at once, so &amp; binds loosest. A
    /// comparison replaces whatever was recorded, a + or - replaces a pending +, -, * or /, and * or
    /// / replaces nothing or a pending * or /. So "2*3+4" splits at + into 2*3 and 4, and the last
    /// operator of a level splits it, so "5-3-1" is (5-3)-1. A + or - at the start or after another
    /// operator is the sign of a number. Returns -1 when there is no top-level operator.
    /// </summary>
    private static int FindTopLevelOperator(String formula) {
      int index;
      int operatorIndex = -1;

      // find top level operator
      for (index = 0; index < formula.Length; ++index) {
        // check if we are in a sub-formula
        if (formula[index] == '(')
          index = FindClosingBracket(formula, index);
        else
          // check if we are in a string
          if (formula[index] == '\'')
            index = FindClosingApostrophe(formula, index);
          else
            // check if we are in a reference
            if (formula[index] == '{') {
              // A reference is skipped whole, so operator characters inside an XPath, such as '-'
              // or '/', are not split on.
              index = formula.IndexOf('}', index);
              if (index == -1)
                throw new Exception("Missing closing curly bracket.");
            }
            else {
              // check if this is the concat operator
              if (formula[index] == '&')
                return index;

              // check if this is one of the operators + or -
              if ((formula[index] == '+' || formula[index] == '-') && !IsSign(formula, index))
                if (operatorIndex == -1 || formula[operatorIndex] == '+' || formula[operatorIndex] == '-' || formula[operatorIndex] == '*' || formula[operatorIndex] == '/') {
                  // A later + or - replaces a recorded one, so the rightmost one splits the
                  // formula and the operators group from left to right.
                  operatorIndex = index;
                  continue;
                }

              // check if this is one of the operators * or /
              if (formula[index] == '*' || formula[index] == '/')
                if (operatorIndex == -1 || formula[operatorIndex] == '*' || formula[operatorIndex] == '/') {
                  // A * or / after a recorded + or - is ignored, which keeps it inside the right
                  // or left operand.
                  operatorIndex = index;
                  continue;
                }

              // check if this is one of the comparison operators
              if (formula[index] == '=' || formula[index] == '>' || formula[index] == '<')
                operatorIndex = index;
            }
      }

      return operatorIndex;
    }
    /// <summary>
    /// True when the + or - at index opens the formula or follows another operator, so it is the
    /// sign of a number rather than an operator.
    /// </summary>
    private static bool IsSign(String formula, int index) {
      String before = formula.Substring(0, index).TrimEnd();
      return before.Length == 0 || "+-*/&=<>".IndexOf(before[before.Length - 1]) != -1;
    }
    /// <summary>
    /// What opens a bracket or a string in an argument list; FindClosingBracket finds its end.
    /// </summary>
    private static readonly char[] Openers = { '(', '\'' };
    /// <summary>
    /// Returns the index of the ')' matching the '(' at start. It counts nested brackets and
    /// ignores brackets inside apostrophes. A doubled apostrophe toggles the string state twice and
    /// so leaves it unchanged. Throws FormatException when the formula ends first. An apostrophe at
    /// start gives its closing apostrophe, so a string is skipped like a bracket.
    /// </summary>
    private static int FindClosingBracket(String formula, int start) {
      if (formula[start] == '\'')
        return FindClosingApostrophe(formula, start);
      int index = start;
      int brackets = 1;
      bool inString = false;
      while (brackets > 0) {
        ++index;
        if (index >= formula.Length)
          throw new FormatException("Missing closing bracket!");
        if (formula[index] == '\'')
          inString = !inString;
        else
          if (!inString && formula[index] == '(')
            ++brackets;
          else
            if (!inString && formula[index] == ')')
              --brackets;
      }

      return index;
    }
    private static int FindClosingApostrophe(String formula, int start) {
      int index = start;
      bool searching = true;
      while (searching) {
        ++index;
        if (index >= formula.Length)
          throw new FormatException("Missing closing apostrophe!");

        // A doubled apostrophe is an escape, so its second half is skipped and the search goes on.
        // In "'it''s'" the search returns 6.
        if (formula[index] == '\'')
          if (index == formula.Length - 1 || formula[index + 1] != '\'')
            searching = false;
          else if (formula[index + 1] == '\'')
            ++index;
      }

      return index;
    }
    /// <summary>
    /// Splits one argument off a function argument list and removes it, together with its
    /// delimiter, from formula. Leading spaces and commas are skipped. The
    /// argument ends at the first comma or closing bracket outside apostrophes and nested brackets.
    /// Example: "'a,b',{c}" returns "'a,b'" and leaves "{c}". A second call returns "{c}" and
    /// leaves the empty string, and any later call returns the empty string.
    /// </summary>
    private static String GetArgument(ref String formula) {
      bool inString = false;
      int brackets = 0;

      // remove spaces and commas at start
      int beginning = 0;
      while (beginning < formula.Length && (formula[beginning] == ',' || formula[beginning] == ' '))
        ++beginning;

      // find closing character for given formula
      int index = beginning;
      while (index < formula.Length) {
        char character = formula[index];

        if (inString) {
          if (character == '\'') {
            // A doubled apostrophe inside a string is an escaped apostrophe, so both characters
            // are skipped and the scan stays in the string.
            if (index + 1 < formula.Length && formula[index + 1] == '\'')
              ++index;
            else
              inString = false;
          }
        }
        else if (character == '\'')
          inString = true;
        else if (character == '(')
          ++brackets;
        else if (character == ')' && brackets > 0)
          --brackets;
        else if ((character == ')' || character == ',') && brackets == 0)
          break;

        ++index;
      }

      // extract argument from formula
      String result = formula.Substring(beginning, index - beginning);

      // update formula
      formula =  (index == formula.Length ? String.Empty : formula.Substring(index + 1));

      return result;
    }
    private Literal Root {
      get { return root; }
    }
    #endregion

    #region "Literal"
    /// <summary>
    /// A node of the parsed formula. Eval yields a Double, a String or a Boolean, and ROUND may
    /// also yield an Int32 0.
    /// </summary>
    private abstract class Literal {
      // public operations
      internal abstract object Eval(XmlElement element);
      internal abstract bool IsReferencingOther();
    }
    #endregion

    #region "StringLiteral"
    private class StringLiteral : Literal {
      // private fields
      private String str;

      // constructors
      internal StringLiteral(String str) {
        // The text arrives with its apostrophes still doubled. They are collapsed here and doubled
        // again in ToString, so the formula round-trips.
        this.str = str.Replace("''", "'");
      }

      // internal properties
      internal String Value {
        get { return str; }
        set { str = value; }
      }

      // public operations
      internal override object Eval(XmlElement element) {
        return str;
      }
      internal override bool IsReferencingOther() {
        return false;
      }
      public override String ToString() {
        return "'" + str.Replace("'", "''") + "'";
      }
    }
    #endregion

    #region "NumberLiteral"
    private class NumberLiteral : Literal {
      // private fields
      private Double num;

      // constructors
      internal NumberLiteral(Double num) {
        this.num = num;
      }

      // internal properties
      internal Double Value {
        get { return num; }
        set { num = value; }
      }

      // public operations
      internal override object Eval(XmlElement element) {
        return num;
      }
      internal override bool IsReferencingOther() {
        return false;
      }
      public override String ToString() {
        return num.ToString(NumberFormatInfo.InvariantInfo);
      }
    }
    #endregion

    #region "ReferenceLiteral"
    private class ReferenceLiteral : Literal {
      // static fields
      private static Regex numberRegex = new Regex(@"^(-)?[0-9 ]+(\.[0-9]*)?$");

      // private fields
      private String field;

      // constructors
      internal ReferenceLiteral(String field) {
        this.field = field;
      }

      // internal properties
      internal String Value {
        get { return field; }
        set { field = value; }
      }

      // public operations
      internal override object Eval(XmlElement element) {
        XmlNode node = null;
        // "_self" reads the element itself. Any other text is an XPath evaluated from the parent,
        // so plain names select siblings.
        if (field == "_self")
          node = element;
        else
          node = element.ParentNode.SelectSingleNode(field);

        if (node != null)
          return node.InnerText;

        // A reference always evaluates to a String, never a number, and to the empty string when
        // the path selects nothing.
        return String.Empty;
      }
      internal override bool IsReferencingOther() {
        return field != "_self";
      }
      public override String ToString() {
        return "{" + field + "}";
      }
    }
    #endregion

    #region "PlusOperator"
    private class PlusOperator : Literal { // +
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal PlusOperator(Literal lit1, Literal lit2) {
        if (lit1 == null || lit2 == null)
          throw new Exception("Missing an argument for + operator.");

        this.lit1 = lit1;
        this.lit2 = lit2;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        object result1 = lit1.Eval(element);
        object result2 = lit2.Eval(element);

        // Adds only when both operands are already Doubles. Anything else, including the text of a
        // reference, a Boolean or the Int32 0 from ROUND, gives 0. So {a}+{b} gives 0, and
        // NUM({a})+NUM({b}) is needed.
        if (result1 is Double && result2 is Double)
          return (Double)result1 + (Double)result2;

        return (Double)0;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override String ToString() {
        return lit1.ToString() + "+" + lit2.ToString();
      }
    }
    #endregion

    #region "MinusOperator"
    private class MinusOperator : Literal { // -
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal MinusOperator(Literal lit1, Literal lit2) {
        if (lit1 == null || lit2 == null)
          throw new Exception("Missing an argument for - operator.");

        this.lit1 = lit1;
        this.lit2 = lit2;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        object result1 = lit1.Eval(element);
        object result2 = lit2.Eval(element);

        // Same rule as +: the result is a difference only for two Doubles and 0 otherwise.
        if (result1 is Double && result2 is Double)
          return (Double)result1 - (Double)result2;

        return (Double)0;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override String ToString() {
        return lit1.ToString() + "-" + lit2.ToString();
      }
    }
    #endregion
    
    #region "StarOperator"
    private class StarOperator : Literal { // *
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal StarOperator(Literal lit1, Literal lit2) {
        if (lit1 == null || lit2 == null)
          throw new Exception("Missing an argument for * operator.");

        this.lit1 = lit1;
        this.lit2 = lit2;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        object result1 = lit1.Eval(element);
        object result2 = lit2.Eval(element);

        if (result1 is Double && result2 is Double)
          return (Double)result1 * (Double)result2;

        return (Double)0;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override String ToString() {
        return lit1.ToString() + "*" + lit2.ToString();
      }
    }
    #endregion

    #region "SlashOperator"
    private class SlashOperator : Literal { // /
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal SlashOperator(Literal lit1, Literal lit2) {
        if (lit1 == null || lit2 == null)
          throw new Exception("Missing an argument for / operator.");

        this.lit1 = lit1;
        this.lit2 = lit2;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        object result1 = lit1.Eval(element);
        object result2 = lit2.Eval(element);

        // Division by zero does not throw. 1/0 gives Infinity and 0/0 gives NaN, which print as
        // "Infinity" and "NaN".
        if (result1 is Double && result2 is Double)
          return (Double)result1 / (Double)result2;

        return (Double)0;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override String ToString() {
        return lit1.ToString() + "/" + lit2.ToString();
      }
    }
    #endregion

    #region "ConcatOperator"
    private class ConcatOperator : Literal { // &
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal ConcatOperator(Literal lit1, Literal lit2) {
        if (lit1 == null || lit2 == null)
          throw new Exception("Missing an argument for & operator.");

        this.lit1 = lit1;
        this.lit2 = lit2;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // Each side becomes text through ToString, so Booleans give "True" or "False". Doubles
        // here follow the current culture.
        return lit1.Eval(element).ToString() + lit2.Eval(element).ToString();
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override string ToString() {
        return lit1.ToString() + "&" + lit2.ToString();
      }
    }
    #endregion

    #region "ComparisonOperator"
    /// <summary>
    /// Handles only the single characters =, &gt; and &lt;.
    /// </summary>
    private class ComparisonOperator : Literal {
      // private fields
      private Literal lit1;
      private Literal lit2;
      private String oper;

      // constructors
      internal ComparisonOperator(Literal lit1, Literal lit2, String oper) {
        if (lit1 == null || lit2 == null)
          throw new Exception("Missing an argument for comparison operator.");

        this.lit1 = lit1;
        this.lit2 = lit2;
        this.oper = oper;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        object result1 = lit1.Eval(element);
        object result2 = lit2.Eval(element);

        // "=" compares the text forms without any type normalization. The number 5 and the text
        // '5' are equal, and a Boolean compares as "True" or "False".
        if (oper == "=")
          if (result1.ToString()==result2.ToString()) 
            return true;
          else
            return false;

        // normalize argument types
        if (result1 is Double && result2 is String)
          result2 = Double.Parse((string)result2, NumberFormatInfo.InvariantInfo);
        // For < and >, a String facing a Double is parsed invariantly. Double.Parse throws on text
        // that is not a number, including the empty string from a missing reference.
        if (result2 is Double && result1 is String)
          result1 = Double.Parse((string)result1, NumberFormatInfo.InvariantInfo);

        // verify that both arguments are of the same type
        if (result1.GetType() != result2.GetType())
          return false;

        // check if this is < operator
        if (oper == "<" && result1 is Double) {
          if ((Double)result1 < (Double)result2)
            return true;
          else
            return false;
        }

        // check if this is > operator
        if (oper == ">" && result1 is Double) {
          if ((Double)result1 > (Double)result2)
            return true;
          else
            return false;
        }

        // Two Strings or two Booleans end up here, so < and > never compare text.
        return false;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override string ToString() {
        return lit1.ToString() + oper + lit2.ToString();
      }
    }
    #endregion

    #region "PrecedenceOperator"
    private class PrecedenceOperator : Literal {
      // private fields
      private Literal lit;

      // constructors
      internal PrecedenceOperator(Literal lit) {
        if (lit == null)
          throw new Exception("Missing an argument for precedence operator.");

        this.lit = lit;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        return lit.Eval(element);
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther();
      }
      public override string ToString() {
        // The brackets are kept as a node so that ToString can reproduce them.
        return "(" + lit.ToString() + ")";
      }
    }
    #endregion

    #region "SumFunction"
    private class SumFunction : Literal { // SUM
      // private fields
      private String str;

      // constructors
      internal SumFunction(String str) {
        if (str == String.Empty)
          throw new Exception("Missing an argument in SUM function.");

        this.str = str;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        Double result = 0.0;
        // The argument is raw text with its curly brackets trimmed, used as an XPath from the
        // parent. Every matching sibling is summed, and no match gives 0.
        foreach (XmlElement child in element.ParentNode.SelectNodes(str.Trim(new char[] { '{', '}' }))) {
          Double value;
          // Spaces are removed first, so "1 234.5" reads as 1234.5. NumberStyles.Any also accepts
          // the invariant ',' group separator. A node whose text is not a number, including empty
          // text, stops evaluation with an exception.
          if (Double.TryParse(child.InnerText.Replace(" ", String.Empty), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out value))
            result += value;
          else
            throw new Exception("error: SUM({" + child.Name + "}) must contain numbers (" + child.InnerText + ").");
        }

        return result;
      }
      internal override bool IsReferencingOther() {
        return true;
      }
      public override string ToString() {
        return "SUM(" + str + ")";
      }
    }
    #endregion

    #region "CountFunction"
    private class CountFunction : Literal { // COUNT
      // private fields
      private String str;

      // constructors
      internal CountFunction(String str) {
        if (str == String.Empty)
          throw new Exception("Missing an argument in COUNT function.");

        this.str = str;
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // The number of siblings matching the path, as a Double so it works with the arithmetic
        // operators. It is 0 when nothing matches.
        return (Double)element.ParentNode.SelectNodes(str.Trim(new char[] { '{', '}' })).Count;
      }
      internal override bool IsReferencingOther() {
        return true;
      }
      public override string ToString() {
        return "COUNT(" + str + ")";
      }
    }
    #endregion

    #region "RoundFunction"
    private class RoundFunction : Literal { // ROUND
      // private fields
      private Literal lit;
      private int digits;

      // constructors
      internal RoundFunction(String str) {
        // find parameters
        int index = str.IndexOf(',');

        // fix index if this is a formula
        int bracket = str.IndexOfAny(Openers);
        // Skips commas inside bracketed arguments and strings. While an opening bracket or
        // apostrophe comes before the candidate comma, the search jumps past its closing one and
        // takes the next comma. In "SUBSTR({a},0,2),1" the first comma, at index 10, lies inside
        // the brackets, so the split is at index 15 and digits is 1.
        while (bracket != -1 && bracket < index) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        // Without a comma the value is rounded to a whole number.
        if (index == -1) {
          lit = ParseLiteral(str);
          digits = 0;
        }
        else {
          lit = ParseLiteral(str.Substring(0, index));
          digits = int.Parse(str.Substring(index + 1));
        }

        if (lit == null)
          throw new Exception("Missing first argument for ROUND function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        Double value;
        object result = lit.Eval(element);
        // Current-culture parsing is tried only after invariant parsing fails. Text that parses
        // neither way returns an Int32 0, not a Double. IF treats that as false, and the
        // arithmetic operators treat it as non-numeric.
        if (result is Double)
          value = (Double)result;
        else
          if (!Double.TryParse(result.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out value))
            if (!Double.TryParse(result.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.CurrentInfo, out value))
              return 0;

        // round value
        double p = Math.Pow(10, Math.Abs(digits));
        // Negative digits round to tens, hundreds and so on. With digits -2, p is 100 and 1234
        // becomes Math.Round(12.34)*100 = 1200. Math.Round rounds midpoints to even by default, so
        // 2.5 gives 2 and 3.5 gives 4.
        return digits < 0 ? Math.Round(value / p) * p : Math.Round(value, digits);
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther();
      }
      public override string ToString() {
        // A digits value of 0 is left out, so ROUND(x) and ROUND(x,0) print alike.
        return "ROUND(" + lit.ToString() + (digits == 0 ? String.Empty : "," + digits) + ")";
      }
    }
    #endregion

    #region "NumFunction"
    private class NumFunction : Literal { // NUM
      // private fields
      private Literal lit;

      // constructors
      internal NumFunction(String str) {
        lit = ParseLiteral(str);

        if (lit == null)
          throw new Exception("Missing an argument for NUM function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        Double value;
        // NumberStyles.Any with invariant rules accepts "1,234.5" as 1234.5 and allows surrounding
        // spaces. Text that does not parse, including the empty string, gives 0.
        if (Double.TryParse(lit.Eval(element).ToString(), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value))
          return value;

        return (Double)0;
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther();
      }
      public override string ToString() {
        return "NUM(" + lit.ToString() + ")";
      }
    }
    #endregion

    #region "TextFunction"
    private class TextFunction : Literal { // TEXT
      // private fields
      private Literal lit;

      // constructors
      internal TextFunction(String str) {
        lit = ParseLiteral(str);

        if (lit == null)
          throw new Exception("Missing an argument for TEXT function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // Always returns a String.
        return lit.Eval(element).ToString();
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther();
      }
      public override string ToString() {
        return "TEXT(" + lit.ToString() + ")";
      }
    }
    #endregion

    #region "LengthFunction"
    private class LengthFunction : Literal { // LENGTH
      // private fields
      private Literal lit;

      // constructors
      internal LengthFunction(String str) {
        lit = ParseLiteral(str);

        if (lit == null)
          throw new Exception("Missing an argument for LENGTH function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // The length of the text form, as a Double, so LENGTH('') is 0.
        return (Double)lit.Eval(element).ToString().Length;
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther();
      }
      public override string ToString() {
        return "LENGTH(" + lit.ToString() + ")";
      }
    }
    #endregion

    #region "FindFunction"
    /// <summary>
    /// FIND(what, where[, start]) gives the zero-based position of what in where as a Double, or -1
    /// when it is absent. FIND('b','abc') gives 1, and FIND('b','abcb',2) gives 3.
    /// </summary>
    private class FindFunction : Literal { // FIND
      // private fields
      private Literal litWhat;
      private Literal litWhere;
      private Literal litStart;

      // constructors
      internal FindFunction(String str) {
        // find parameters
        int index1 = str.IndexOf(',');

        // fix index1 if this is a formula
        int bracket = str.IndexOfAny(Openers);
        while (bracket != -1 && bracket < index1) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index1 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        // The second comma is searched only after the first one.
        int index2 = str.IndexOf(',', index1 + 1);

        // fix index2 if this is a formula
        bracket = str.IndexOfAny(Openers, index1);
        // The bracket search restarts at the first comma so brackets in the first argument are not
        // counted again.
        while (bracket != -1 && bracket < index2) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index2 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        litWhat = ParseLiteral(str.Substring(0, index1));
        if (index2 == -1) {
          litWhere = ParseLiteral(str.Substring(index1 + 1));
          litStart = null;
        }
        else {
          litWhere = ParseLiteral(str.Substring(index1 + 1, index2 - index1 - 1));
          litStart = ParseLiteral(str.Substring(index2 + 1));
        }

        if (litWhat == null || litWhere == null)
          throw new Exception("Missing an argument for FIND function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        String where = litWhere.Eval(element).ToString();
        String what = litWhat.Eval(element).ToString();
        // start must evaluate to a Double, such as a number or NUM(...), because the cast throws
        // on text. IndexOf throws when start lies past the end of the text.
        int start = litStart == null ? 0 : (int)(Double)litStart.Eval(element);
        return (Double)where.IndexOf(what, start);
      }
      internal override bool IsReferencingOther() {
        return litWhat.IsReferencingOther() || litWhere.IsReferencingOther() || (litStart != null && litStart.IsReferencingOther());
      }
      public override string ToString() {
        return "FIND(" + litWhat.ToString() + "," + litWhere.ToString() + (litStart == null ? String.Empty : "," + litStart.ToString()) + ")";
      }
    }
    #endregion

    #region "SubstrFunction"
    private class SubstrFunction : Literal { // SUBSTR
      // private fields
      private Literal lit;
      private Literal litStart;
      private Literal litLength;

      // constructors
      internal SubstrFunction(String str) {
        // find parameters
        int index1 = str.IndexOf(',');

        // fix index1 if this is a formula
        int bracket = str.IndexOfAny(Openers);
        while (bracket != -1 && bracket < index1) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index1 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        int index2 = str.IndexOf(',', index1 + 1);

        // fix index2 if this is a formula
        bracket = str.IndexOfAny(Openers, index1);
        while (bracket != -1 && bracket < index2) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index2 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        lit = ParseLiteral(str.Substring(0, index1));
        if (index2 == -1) {
          litStart = ParseLiteral(str.Substring(index1 + 1));
          litLength = null;
        }
        else {
          litStart = ParseLiteral(str.Substring(index1 + 1, index2 - index1 - 1));
          litLength = ParseLiteral(str.Substring(index2 + 1));
        }

        if (lit == null || litStart == null)
          throw new Exception("Missing an argument for SUBSTR function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        String text = lit.Eval(element).ToString();
        // start is zero-based and, like the length, must evaluate to a Double. Substring throws
        // when start, or start plus length, runs past the text. SUBSTR('abcdef',2,3) gives "cde".
        int start = (int)(Double)litStart.Eval(element);

        if (litLength == null)
          return text.Substring(start);

        return text.Substring(start, (int)(Double)litLength.Eval(element));
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther() || litStart.IsReferencingOther() || (litLength != null && litLength.IsReferencingOther());
      }
      public override string ToString() {
        return "SUBSTR(" + lit.ToString() + "," + litStart.ToString() + (litLength == null ? String.Empty : "," + litLength.ToString()) + ")";
      }
    }
    #endregion

    #region "IfFunction"
    /// <summary>
    /// IF(condition, then, else) requires all three arguments.
    /// </summary>
    private class IfFunction : Literal { // IF
      // private fields
      private Literal lit1;
      private Literal lit2;
      private Literal lit3;

      // constructors
      internal IfFunction(String str) {
        // find parameters
        int index1 = str.IndexOf(',');

        // fix index1 if this is a formula
        int bracket = str.IndexOfAny(Openers);
        while (bracket != -1 && bracket < index1) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index1 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        int index2 = str.IndexOf(',', index1 + 1);

        // fix index2 if this is a formula
        bracket = str.IndexOfAny(Openers, index1);
        while (bracket != -1 && bracket < index2) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index2 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        lit1 = ParseLiteral(str.Substring(0, index1));
        lit2 = ParseLiteral(str.Substring(index1 + 1, index2 - (index1 + 1)));
        lit3 = ParseLiteral(str.Substring(index2 + 1));

        if (lit1 == null || lit2 == null || lit3 == null)
          throw new Exception("Missing an argument for IF function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        object result = lit1.Eval(element);
        // Only true, a nonzero Double or a nonzero Int32 selects the second argument. Any String,
        // even "1", selects the third, so a reference must be wrapped, as in IF(NUM({flag}),...).
        // Only the chosen branch is evaluated.
        if ((result is Boolean && (Boolean)result == true) || (result is Double && (Double)result != 0) || (result is Int32 && (Int32)result != 0))
          return lit2.Eval(element);

        return lit3.Eval(element);
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther() || lit3.IsReferencingOther();
      }
      public override string ToString() {
        return "IF(" + lit1.ToString() + "," + lit2.ToString() + "," + lit3.ToString() + ")";
      }
    }
    #endregion

    #region "SplitFunction"
    /// <summary>
    /// SPLIT(text, separators, index) returns the part at a zero-based index.
    /// </summary>
    private class SplitFunction : Literal { // SPLIT
      // private fields
      private Literal lit;
      private Literal delimiters;
      private int index;

      // constructors
      internal SplitFunction(String str) {
        // find parameters
        int index1 = str.IndexOf(',');

        // fix index1 if this is a formula
        int bracket = str.IndexOfAny(Openers);
        while (bracket != -1 && bracket < index1) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index1 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        int index2 = str.IndexOf(',', index1 + 1);

        // fix index2 if this is a formula
        bracket = str.IndexOfAny(Openers, index1);
        while (bracket != -1 && bracket < index2) {
          int bracketEnd = FindClosingBracket(str, bracket);
          index2 = str.IndexOf(',', bracketEnd);
          bracket = str.IndexOfAny(Openers, bracketEnd + 1);
        }

        lit = ParseLiteral(str.Substring(0, index1));
        delimiters = ParseLiteral(str.Substring(index1 + 1, index2 - index1 - 1));
        // The part index is fixed at parse time and must be a plain integer, because int.Parse
        // throws on anything else.
        index = int.Parse(str.Substring(index2 + 1));

        if (lit == null || delimiters == null)
          throw new Exception("Missing an argument for SPLIT function.");
      }

      // public operations
      internal override object Eval(XmlElement element) {
        String separators = delimiters.Eval(element).ToString();
        // Every character of the second argument is a separator. SPLIT('a;b,c',';,',2) gives "c".
        // An index past the last part throws.
        return lit.Eval(element).ToString().Split(separators.ToCharArray())[index];
      }
      internal override bool IsReferencingOther() {
        return lit.IsReferencingOther() || delimiters.IsReferencingOther();
      }
      public override string ToString() {
        return "SPLIT(" + lit.ToString() + "," + delimiters.ToString() + "," + index + ")";
      }
    }
    #endregion

    #region "MatchesFunction"
    /// <summary>
    /// MATCHES(pattern, text) returns a Boolean. GetArgument splits the arguments, so commas inside
    /// apostrophes stay within their argument.
    /// </summary>
    private class MatchesFunction : Literal { // MATCHES
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal MatchesFunction(String str) {
        // get regular expression argument
        String regex = GetArgument(ref str);

        // get compare argument
        String compare = GetArgument(ref str);

        // verify arguments
        if (regex == String.Empty || compare == String.Empty)
          throw new Exception("Wrong parameters for MATCHES function.");

        // parse arguments
        lit1 = ParseLiteral(regex);
        lit2 = ParseLiteral(compare);
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // The pattern is built on every evaluation because it may come from the data. Matching is
        // unanchored, so the text only has to contain a match unless the pattern uses ^ and $.
        Regex rgx = new Regex(lit1.Eval(element).ToString());
        Match match = rgx.Match(lit2.Eval(element).ToString());
        return match.Success;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override string ToString() {
        return "MATCHES(" + lit1 + "," + lit2 + ")";
      }
    }
    #endregion

    #region "RegexFunction"
    /// <summary>
    /// REGEX(pattern, text, result). A number as result selects a group. Any other expression is
    /// evaluated while the groups are available as sibling elements.
    /// </summary>
    private class RegexFunction : Literal { // REGEX
      // private fields
      private Literal lit1;
      private Literal lit2;
      private Literal lit3;

      // constructors
      internal RegexFunction(String str) {
        // get regular expression argument
        String regex = GetArgument(ref str);

        // get compare argument
        String compare = GetArgument(ref str);

        // get returned argument
        String returned = GetArgument(ref str);

        // verify arguments
        if (regex == String.Empty || compare == String.Empty || returned == String.Empty)
          throw new Exception("Wrong parameters for REGEX function.");

        // parse arguments
        lit1 = ParseLiteral(regex);
        lit2 = ParseLiteral(compare);
        lit3 = ParseLiteral(returned);
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // find regex groups defined by lit2
        Regex rgx = new Regex(lit1.Eval(element).ToString());
        Match match = rgx.Match(lit2.Eval(element).ToString());

        // check if this is a number
        if (lit3 is NumberLiteral) {
          // find group index
          int rgroup = 0;
          try {
            // A NumberLiteral evaluates to a Double. A fractional value such as 1.5 fails
            // int.Parse and falls back to group 0.
            rgroup = int.Parse(lit3.Eval(element).ToString());
          }
          catch (Exception) {
            // ignore
          }

          // return requested group
          if (match.Success==false || rgroup >= match.Groups.Count)
            return "";
          // A failed match, or a group index beyond the groups of the pattern, has already
          // returned the empty string.
          return match.Groups[rgroup].Value;
        }

        // create temporary group nodes
        List<XmlNode> nodeArray = new List<XmlNode>();
        for (int i = 0; i < match.Groups.Count; ++i) {
          // The match groups become temporary siblings named Regex0, Regex1 and so on, so the
          // third argument can read them as {Regex1} through the usual parent-relative lookup.
          // They must exist before it is evaluated.
          XmlNode node = element.ParentNode.AppendChild(element.OwnerDocument.CreateElement("Regex" + i.ToString()));
          node.InnerText = match.Groups[i].Value;
          nodeArray.Add(node);
        }

        // evaluate returned argument
        String temp;
        try {
          temp = lit3.Eval(element).ToString();
        }
        finally {
          // delete temporary group node
          foreach (XmlNode node in nodeArray)
            node.ParentNode.RemoveChild(node);
        }

        // The text was captured before the temporary group elements were removed, so the document
        // holds no Regex nodes once this returns.
        return temp;
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther() || lit3.IsReferencingOther();
      }
      public override string ToString() {
        return "REGEX(" + lit1 + "," + lit2 + "," + lit3 + ")";
      }
    }
    #endregion

    #region "ReplaceFunction"
    private class ReplaceFunction : Literal { // REPLACE
      // private fields
      private Literal lit1;
      private Literal lit2;
      private Literal lit3;

      // constructors
      internal ReplaceFunction(String str) {
        // get first argument
        String source = GetArgument(ref str);

        // get second argument
        String pattern = GetArgument(ref str);

        // get third argument
        String destination = GetArgument(ref str);

        // verify arguments
        if (source == String.Empty || pattern == String.Empty || destination == String.Empty)
          throw new Exception("Wrong parameters for REPLACE function.");

        // parse arguments
        lit1 = ParseLiteral(source);
        lit2 = ParseLiteral(pattern);
        lit3 = ParseLiteral(destination);
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // This is a plain-text replacement of every occurrence, not a regular expression. The
        // pattern must evaluate to non-empty text, because String.Replace throws on an empty one.
        return lit1.Eval(element).ToString().Replace(lit2.Eval(element).ToString(), lit3.Eval(element).ToString());
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther() || lit3.IsReferencingOther();
      }
      public override string ToString() {
        return "REPLACE(" + lit1 + "," + lit2 + "," + lit3 + ")";
      }
    }
    #endregion

    #region "FormatFunction"
    /// <summary>
    /// FORMAT(format, value) applies a composite format string such as '{0:0.00}'.
    /// </summary>
    private class FormatFunction : Literal { // FORMAT
      // private fields
      private Literal lit1;
      private Literal lit2;

      // constructors
      internal FormatFunction(String str) {
        // get argument
        String format = GetArgument(ref str);

        // get source
        String source = GetArgument(ref str);

        // verify arguments
        if (format == String.Empty || source == String.Empty)
          throw new Exception("Wrong parameters for FORMAT function.");

        // parse arguments
        lit1 = ParseLiteral(format);
        lit2 = ParseLiteral(source);
      }

      // public operations
      internal override object Eval(XmlElement element) {
        // The source is passed as its evaluated object, so a Double accepts numeric format
        // specifiers. FORMAT('{0:0.00}',NUM('3.14159')) gives 3.14, with the decimal separator of
        // the current culture because no format provider is passed.
        return string.Format(lit1.Eval(element).ToString(), lit2.Eval(element));
      }
      internal override bool IsReferencingOther() {
        return lit1.IsReferencingOther() || lit2.IsReferencingOther();
      }
      public override string ToString() {
        return "FORMAT(" + lit1 + "," + lit2 + ")";
      }
    }
    #endregion
  }
}
