/*
 * Checks that IikoSink forwards each Serilog event to the host ILog by level. Messages arrive
 * rendered, errors carry their exception, and Debug, for which ILog has no method, arrives as
 * Warn.
 */
using System;
using System.Collections.Generic;
using Plugin.Extension;
using Resto.Front.Api;
using Serilog;
using Xunit;

namespace Plugin.Tests
{
    public class IikoSinkTests
    {
        private class HostLog : ILog
        {
            public readonly List<string> Calls = new List<string>();

            public void Error(string message) => Calls.Add("Error: " + message);
            public void Error(string message, Exception exception) => Calls.Add("Error: " + message + " / " + exception.Message);
            public void Info(string message) => Calls.Add("Info: " + message);
            public void Warn(string message) => Calls.Add("Warn: " + message);
        }

        [Fact]
        public void EventsReachHostLogByLevel()
        {
            var hostLog = new HostLog();
            // This is the host API's PluginContext, from the Resto.Front.Api import, whose Log the
            // sink writes to.
            PluginContext.Log = hostLog;
            // MinimumLevel.Debug lets the Debug event through; at Serilog's default Information
            // level it would never reach the sink.
            var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.IikoSink().CreateLogger();

            // The template renders with its value, so {OrderNumber} with 7 gives "Заказ №7".
            // HostLog then appends " / сбой" from the exception.
            logger.Error(new InvalidOperationException("сбой"), "Заказ №{OrderNumber}", 7);
            logger.Error("Нет токена");
            logger.Information("Оплачен заказ №{OrderNumber}", 8);
            logger.Warning("Нулевая сумма");
            logger.Debug("Отладка");

            Assert.Equal(new[]
            {
                "Error: Заказ №7 / сбой",
                "Error: Нет токена",
                "Info: Оплачен заказ №8",
                "Warn: Нулевая сумма",
                "Warn: Отладка"
            }, hostLog.Calls);
        }
    }
}
