/*
 * A named reader that asynchronously awaits a tag's channel or its removal, cancellably.
 */
namespace Nfc.Core.Reader;

public interface INfcReader
{
    string Name { get; }

    Task<ITagChannel> WaitForTagAsync(CancellationToken ct = default);

    Task WaitForRemovalAsync(CancellationToken ct = default);
}
