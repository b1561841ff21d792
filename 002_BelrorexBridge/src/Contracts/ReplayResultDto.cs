using Belrorex.Loft.Replay;

namespace Belrorex.Bridge.Contracts;
