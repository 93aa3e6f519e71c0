using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Interop;
using QuameRa.Core.About;
using QuameRa.Core.Updates;
using QuameRa.Core.Util;

namespace QuameRa.App;
