using Belrorex.Core.Domain;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Contracts;
