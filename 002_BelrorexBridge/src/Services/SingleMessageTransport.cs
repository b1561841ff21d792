using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace Belrorex.Bridge.Services;
