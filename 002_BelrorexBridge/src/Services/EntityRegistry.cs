using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;
using Belrorex.Core;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Defs;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Validation;

namespace Belrorex.Bridge.Services;
