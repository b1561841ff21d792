using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Contracts;
