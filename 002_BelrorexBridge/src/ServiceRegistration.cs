using Microsoft.AspNetCore.ResponseCompression;
using Belrorex.Bridge.Factory;
using Belrorex.Bridge.Services;
using Belrorex.Loft;
using Belrorex.Loft.Scenarios;
using Belrorex.Loft.Scenarios.Runs;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;
using Belrorex.Bridge.Signals;
using Belrorex.Core.Settings;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Modules.Comms;

namespace Belrorex.Bridge;
