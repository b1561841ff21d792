using Belrorex.Flock.Core.Model;

namespace Belrorex.Bridge.Contracts;
