using Belrorex.Core.Processing;

namespace Belrorex.Bridge.Contracts;
