using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Licensing;
