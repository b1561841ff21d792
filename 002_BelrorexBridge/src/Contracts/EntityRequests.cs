using Belrorex.Flock.Core.Entities;

namespace Belrorex.Bridge.Contracts;
