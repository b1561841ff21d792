using Microsoft.Extensions.Options;
using Belrorex.Bridge.Endpoints;
using Belrorex.Bridge.Factory;
using Belrorex.Bridge.Services;
using Belrorex.Bridge.Signals;
using Belrorex.Core;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Modules.Comms;
using Belrorex.Flock.Validation;
using Belrorex.Core.Settings;

namespace Belrorex.Bridge;
