using Belrorex.Core;

namespace Belrorex.Bridge.Contracts;
