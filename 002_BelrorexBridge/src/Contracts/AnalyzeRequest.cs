using Belrorex.Core.Domain;

namespace Belrorex.Bridge.Contracts;
