using Belrorex.Flock.Core.Model;
