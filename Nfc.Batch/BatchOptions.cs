using Nfc.Core.Tags;

namespace Nfc.Batch;

/// <summary>Options of how to run a Batch session</summary>
public sealed class BatchOptions {
	/// <summary>The count of tags to write. If <see langword="null"/> then continues forever</summary>
	public int? Target { get; init; }
	/// <summary>When <see langword="true"/> then wipes (with <see cref="Mirror"/>) each tag before writing</summary>
	public bool WipeBeforeWrite { get; init; }
	/// <summary>Mirror applied on wipe. Ignored when <see cref="WipeBeforeWrite"/> is <see langword="false"/></summary>
	public TagMirror? Mirror { get; init; }

	/// <summary>Whether to skip tags that are already properly programed</summary>
	public bool SkipAlreadyProgrammed { get; init; } = true;
	/// <summary>The protection level to apply to all tags</summary>
	public TagProtection Protection { get; init; } = TagProtection.None;
	/// <summary>The password to use for protections</summary>
	public byte[]? Password { get; init; }
	/// <summary>The amount of allowed consecutive failures until batching is terminated</summary>
	public int Retries { get; init; }
	/// <summary>The maximum amount of data bytes allowed to be programmed on tags</summary>
	public int? MaxDataBytes { get; init; }
	/// <summary>The amount of time to try for on failure retries</summary>
	public TimeSpan RetryDetectTimeout { get; init; } = TimeSpan.FromSeconds(2);
	/// <summary>True to allow protecting tags that we've stamped, false to disable protection</summary>
	public bool AllowProtection { get; init; } = true;
}
