using System.Net.Sockets;
using Microsoft.Extensions.Options;
using Belrorex.Core.Domain;
using Belrorex.Core.Transport;

namespace Belrorex.Bridge.Services;
