using Belrorex.Core.Workflows;

namespace Belrorex.Bridge.Signals;
