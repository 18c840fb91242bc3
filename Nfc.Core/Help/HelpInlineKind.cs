/*
 * Kinds of inline help text span: plain, bold, code and link.
 */
namespace Nfc.Core.Help;

public enum HelpInlineKind { Text, Bold, Code, Link }
