/*
 * Defines the semantic color role keys as string constants, each equal to its own identifier, plus
 * two lists built from them. Text is a hand-written subset of foreground roles. All is collected
 * by reflection, so any new public const string is included in All automatically, while Text must
 * be edited by hand.
 */
namespace Nfc.Core.Theming;

/// <summary>
/// Semantic color role keys. Each key's value is its own name.
/// </summary>
public static class ThemeColorKeys
{
   // Text roles
   public const string TextSuccess = nameof(TextSuccess);
   public const string TextWarning = nameof(TextWarning);
   public const string TextError = nameof(TextError);
   public const string TextAlert = nameof(TextAlert);
   public const string TextCritical = nameof(TextCritical);
   public const string TextOk = nameof(TextOk);
   public const string TextSkip = nameof(TextSkip);
   public const string TextLink = nameof(TextLink);
   public const string TextMuted = nameof(TextMuted);
   /// <summary>
   /// The APDU roles sit with the text roles and are listed in Text, so they count as foreground
   /// keys there.
   /// </summary>
   public const string ApduData = nameof(ApduData);
   public const string ApduError = nameof(ApduError);
   public const string ApduConnect = nameof(ApduConnect);
   public const string ApduRaw = nameof(ApduRaw);
   public const string ApduEscape = nameof(ApduEscape);
   public const string ApduMuted = nameof(ApduMuted);
   // APDU card backgrounds
   public const string ApduErrorBackground = nameof(ApduErrorBackground);
   /// <summary>
   /// The background keys are not listed in Text and are reachable as a group only through All.
   /// </summary>
   public const string ApduConnectBackground = nameof(ApduConnectBackground);

   // Chrome roles
   public const string BorderSubtle = nameof(BorderSubtle);
   public const string FillSubtle = nameof(FillSubtle);
   public const string Divider = nameof(Divider);
   public const string ChipFitsBorder = nameof(ChipFitsBorder);
   public const string ChipFitsBackground = nameof(ChipFitsBackground);
   /// <summary>
   /// Counter, memory-region and row keys are not listed in Text and appear as a group only in All.
   /// </summary>
   public const string CounterOk = nameof(CounterOk);
   public const string CounterSkip = nameof(CounterSkip);
   public const string CounterFail = nameof(CounterFail);
   public const string DragBorder = nameof(DragBorder);
   public const string DragBackground = nameof(DragBackground);
   public const string DemoBackground = nameof(DemoBackground);
   public const string MemUid = nameof(MemUid);
   public const string MemLock = nameof(MemLock);
   public const string MemCapabilityContainer = nameof(MemCapabilityContainer);
   public const string MemUser = nameof(MemUser);
   public const string MemConfig = nameof(MemConfig);
   public const string MemPassword = nameof(MemPassword);
   public const string MemMad = nameof(MemMad);
   public const string MemUnreadable = nameof(MemUnreadable);
   public const string RowWarning = nameof(RowWarning);
   public const string RowError = nameof(RowError);

   // Help roles
   public const string HelpCodeBackground = nameof(HelpCodeBackground);
   public const string HelpInlineCodeBackground = nameof(HelpInlineCodeBackground);
   public const string HelpTableLine = nameof(HelpTableLine);
   public const string HelpTableHeader = nameof(HelpTableHeader);
   /// <summary>
   /// Callout keys, like the other help roles, appear as a group only in All.
   /// </summary>
   public const string CalloutTip = nameof(CalloutTip);
   public const string CalloutImportant = nameof(CalloutImportant);
   public const string CalloutWarning = nameof(CalloutWarning);
   public const string CalloutCaution = nameof(CalloutCaution);
   public const string CalloutNote = nameof(CalloutNote);
   public const string CalloutDefault = nameof(CalloutDefault);

   /// <summary>
   /// Holds the fifteen constants from TextSuccess through ApduMuted, in declaration order. A new
   /// text or APDU role has to be added here explicitly.
   /// </summary>
   public static IReadOnlyList<string> Text { get; } = [
      TextSuccess,
      TextWarning,
      TextError,
      TextAlert,
      TextCritical,
      TextOk,
      TextSkip,
      TextLink,
      TextMuted,
      ApduData,
      ApduError,
      ApduConnect,
      ApduRaw,
      ApduEscape,
      ApduMuted,
   ];

   /// <summary>
   /// Reads every public static field that is a compile-time string constant and takes its raw
   /// constant value, which here equals the field name. Static properties and non-const static
   /// fields are not matched. GetFields does not promise declaration order, so callers should not
   /// rely on the order of this list.
   /// </summary>
   public static IReadOnlyList<string> All { get; } =
      typeof( ThemeColorKeys )
         .GetFields( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static )
         .Where( f => f.IsLiteral && f.FieldType == typeof( string ) )
         .Select( f => (string)f.GetRawConstantValue()! )
         .ToList();
}
