using System;

namespace DallaRex.Services.Common;

/// <summary>
/// Hands each report straight to the callback, on the transfer's own thread and before it returns
/// (Progress&lt;T&gt; would post it later, and out of order, to the caller's context).
/// </summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
