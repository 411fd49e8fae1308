/*
 * Names the actions a definition form can return, plus None for no action.
 */
using System.Windows.Forms;

namespace Valrania.XMLPrinter.Composer {
    enum DefinitionFormResult { None, AddDefinition, ApplyDefinition, DeleteDefinition, BrowseDefinition, TestDefinition }
}
