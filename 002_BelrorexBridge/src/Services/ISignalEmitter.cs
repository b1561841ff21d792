using Belrorex.Core.Domain;
using Belrorex.Core.Processing.Signals;

namespace Belrorex.Bridge.Services;
