/*
 * Stores layout settings for a field in a Hashtable kept in the field's Tag and creates that table
 * on first wrap. Several wrappers of one field therefore share the same data. String settings read
 * as empty when absent, and list settings read as null.
 */
using System.Collections.Generic;
using System.Collections;
using Field = Valrania.XMLPrinter.Lib.Dom.Definition.Field;

namespace Valrania.XMLPrinter.Utils {
	class FieldExt {//LAYOUTCLOUD	
		private Field field;
		private Hashtable tagData;
		public FieldExt( Field field ) {
			if ( field.Tag == null )
				field.Tag = new Hashtable();
			this.field = field;
			tagData = ( Hashtable )field.Tag;
		}

		public string RelativeTo {
			get {
				return ( tagData.ContainsKey( "relativeTo" ) ) ? ( string )tagData["relativeTo"] : string.Empty;
			}
			set {
				tagData["relativeTo"] = ( string.IsNullOrEmpty( value ) ? string.Empty : value );
			}
		}

		public string Alignment {
			get {
				return ( tagData.ContainsKey( "align" ) ) ? ( string )tagData["align"] : string.Empty;
			}
			set {
				tagData["align"] = ( string.IsNullOrEmpty( value ) ? string.Empty : value );
			}
		}

		public ArrayList References {
			get {
				return ( tagData.ContainsKey( "refs" ) ) ? ( ArrayList )tagData["refs"] : null;
			}
			set {
				// Assigning null removes the key, so the getter returns null again.
				if ( value == null )
					tagData.Remove( "refs" );
				else
					tagData["refs"] = value;
			}
		}

		public ArrayList Weights {
			get {
				return ( tagData.ContainsKey( "weights" ) ) ? ( ArrayList )tagData["weights"] : null;
			}
			set {
				if ( value == null )
					tagData.Remove( "weights" );
				else
					tagData["weights"] = value;
			}
		}

		/// <summary>
		/// Follows the chain of relativeTo names: a field named here is looked up through the
		/// argument's Owner and asked the same question, so a→b→c reports a as relative to c.
		/// </summary>
		public bool IsRelativeTo( Field field ) {
			if ( RelativeTo == string.Empty )
				return false;
			if ( RelativeTo == field.LocalName )
				return true;
			// RECURSIVE
			return new FieldExt( field.Owner.GetField( RelativeTo ) ).IsRelativeTo( field );
		}
	}
}
