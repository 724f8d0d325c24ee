/*
 * Delegate shape for an Inkscape run: takes an argument list and a cancellation token, and returns
 * an awaitable run result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Features.Svg.PdfImport;

public delegate Task<InkscapeRunResult> InkscapeRunner(IReadOnlyList<string> arguments, CancellationToken cancellationToken);
