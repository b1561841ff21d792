using Belrorex.Core.Processing;
using Belrorex.Core.Processing.Signals;

namespace Belrorex.Bridge.Contracts;
