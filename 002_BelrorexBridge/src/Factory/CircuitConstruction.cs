using System.Text.Json;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Flock.Core.Defs;
using Belrorex.Flock.Modules.Journal;
using Belrorex.Flock.Modules.Comms;
using Belrorex.Loft.Schema;

namespace Belrorex.Bridge.Factory;
