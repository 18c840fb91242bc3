using Nfc.Core;
using Nfc.Core.Licensing;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Reader;
using Nfc.Core.Tags;
using Nfc.Tags;

namespace Nfc.Batch;

/// <summary>Runs one operation on a series of tags, one after another, as <see cref="BatchOptions"/> sets out</summary>
public sealed class BatchRunner(INfcReader reader, BatchOptions options) {
	/// <summary>Programs each tag: wipe when asked, the message, the mirror, the protection</summary>
	public Task<BatchProgress> ProgramAsync(NdefMessage message, Action<TagResult>? onTagDone = null, Action<BatchProgress>? onProgress = null, CancellationToken ct = default)
		=> ProgramAsync(NdefTlv.Wrap(message), tag => tag.WriteNdef(message), onTagDone, onProgress, ct);

	/// <summary>Writes a dump's data stream (<see cref="TagMemoryImage.CloneStream"/>) onto each tag, like <see cref="ProgramAsync(NdefMessage, Action{TagResult}?, Action{BatchProgress}?, CancellationToken)"/></summary>
	public Task<BatchProgress> CloneAsync(byte[] data, Action<TagResult>? onTagDone = null, Action<BatchProgress>? onProgress = null, CancellationToken ct = default)
		=> ProgramAsync(data, tag => ((IMemoryTag)tag).WriteUserData(data), onTagDone, onProgress, ct);

	/// <summary>Runs any other operation on each tag: wipe, protect, remove the password, disable the counter</summary>
	public Task<BatchProgress> RunAsync(Action<INfcTag> operation, Action<TagResult>? onTagDone = null, Action<BatchProgress>? onProgress = null, CancellationToken ct = default)
		=> RunCoreAsync(tag => { operation(tag); return null; }, onTagDone, onProgress, ct);

	private Task<BatchProgress> ProgramAsync(byte[] data, Action<INfcTag> write, Action<TagResult>? onTagDone, Action<BatchProgress>? onProgress, CancellationToken ct) {
		if (options.MaxDataBytes is int max && data.Length > max)
			throw LicenseRestrictionException.TooMuchData(max, data.Length);
		if (!options.AllowProtection && !options.Protection.IsEmpty)
			throw LicenseRestrictionException.ProtectionUnavailable();
		return RunCoreAsync(tag => {
			if (options.SkipAlreadyProgrammed && IsProgrammed(tag, data))
				return Translator.T("batch_already_programmed");
			if (options.WipeBeforeWrite)
				tag.Wipe();
			write(tag);
			if (options.WipeBeforeWrite && options.Mirror is { } mirror && tag is IMirrorTag mirrored)
				mirrored.ConfigureMirror(mirror);
			tag.Protect(options.Protection);
			return null;
		}, onTagDone, onProgress, ct);
	}

	/// <summary>The tag holds the data already, protected when a protection is asked for</summary>
	private bool IsProgrammed(INfcTag tag, byte[] data) {
		try {
			return tag.ReadNdef() is { } current && NdefTlv.Wrap(current).AsSpan().SequenceEqual(data)
				&& (options.Protection.IsEmpty || tag.Info.IsPasswordProtected || tag.Info.IsWriteProtected);
		} catch (Exception ex) when (ex is NfcException or FormatException) {
			return false;
		}
	}

	/// <summary>
	/// The loop: wait for a tag, open it, authenticate, run the operation (which returns why it skipped the tag, or null),
	/// report, wait for the tag to leave. A failing tag still in the field is tried again until <see cref="BatchOptions.Retries"/>
	/// consecutive failures give up; one gone from the field counts as skipped.
	/// </summary>
	private async Task<BatchProgress> RunCoreAsync(Func<INfcTag, string?> operation, Action<TagResult>? onTagDone, Action<BatchProgress>? onProgress, CancellationToken ct) {
		int succeeded = 0, failed = 0, skipped = 0, consecutive = 0, index = 0;
		BatchProgress Report(BatchState state) {
			var progress = new BatchProgress(state, options.Target, succeeded, failed, skipped);
			onProgress?.Invoke(progress);
			return progress;
		}
		try {
			while (options.Target is not int target || succeeded < target) {
				Report(BatchState.WaitingForTag);
				string? uid = null, message;
				NfcException? error = null;
				using (var channel = await reader.WaitForTagAsync(ct).ConfigureAwait(false)) {
					Report(BatchState.Writing);
					try {
						var tag = TagFactory.Open(channel);
						uid = tag.Info.UidHex;
						if (options.Password is { } password)
							tag.Authenticate(password);
						message = operation(tag);
					} catch (NfcException ex) when (ex is not LicenseRestrictionException) {
						error = ex;
						message = ex.Message;
					}
				}
				if (error is not null and not TagSkippedException && !await IsPresentAsync(ct).ConfigureAwait(false))
					error = new TagSkippedException(error.Message);
				var kind = error is null ? message is null ? TagResultKind.Succeeded : TagResultKind.Skipped
					: error is TagSkippedException ? TagResultKind.Skipped : TagResultKind.Failed;
				if (kind == TagResultKind.Succeeded)
					succeeded++;
				else if (kind == TagResultKind.Failed)
					failed++;
				else
					skipped++;
				consecutive = kind == TagResultKind.Failed ? consecutive + 1 : 0;
				onTagDone?.Invoke(new TagResult(DateTime.Now, ++index, uid, kind, message));
				if (consecutive > options.Retries)
					return Report(BatchState.Stopped);
				if (kind == TagResultKind.Failed || options.Target is int t && succeeded >= t)
					continue;
				Report(BatchState.WaitingForRemoval);
				await reader.WaitForRemovalAsync(ct).ConfigureAwait(false);
			}
			return Report(BatchState.Done);
		} catch (OperationCanceledException) {
			return Report(BatchState.Stopped);
		}
	}

	/// <summary>Whether a tag is still in the field, looked for during <see cref="BatchOptions.RetryDetectTimeout"/></summary>
	private async Task<bool> IsPresentAsync(CancellationToken ct) {
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(options.RetryDetectTimeout);
		try {
			(await reader.WaitForTagAsync(timeout.Token).ConfigureAwait(false)).Dispose();
			return true;
		} catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
			return false;
		}
	}
}
