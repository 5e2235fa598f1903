using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Extensions.Logging;
using FendeNor.Logging.Abstractions;
using FendeNor.Logging.Extensions;
using FendeNor.Logging.Provider;
using FendeNor.Logging.Serilog;

namespace FendeNor.Logging.Tests;

public class PropertyTests
{
    private readonly EventSink _sink = new();
    private readonly Logger _serilog;

    public PropertyTests()
    {
        _serilog = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(_sink).CreateLogger();
    }

    [Fact]
    public void WithExtra_puts_properties_on_that_event_only_through_the_pusher_set()
    {
        var logger = new SerilogLoggerFactory(_serilog).CreateLogger("orders");
        PropertyPusher.SetPusher(new SerilogPropertyPusher());

        logger.WithExtra(new { OrderId = 5, Module = "Orders" }).LogInformation("with");
        logger.LogInformation("without");

        Assert.Equal("5", EventSink.Property(_sink.Events[0], "OrderId"));
        Assert.Equal("Orders", EventSink.Property(_sink.Events[0], "Module"));
        Assert.Empty(_sink.Events[1].Properties.Keys.Intersect(["OrderId", "Module"]));

        var pusher = new RecordingPusher();
        PropertyPusher.SetPusher(pusher);
        var extra = new { OrderId = 6 };
        logger.WithExtra(extra).LogInformation("swapped");
        PropertyPusher.SetPusher(new SerilogPropertyPusher());
        Assert.Same(extra, pusher.Pushed);
        Assert.Null(EventSink.Property(_sink.Events[2], "OrderId"));

        // A list has an indexer, which is not pushed; its other properties are, for that event only.
        logger.WithExtra(new List<int> { 4 }).LogInformation("list");
        logger.LogInformation("after list");
        Assert.Equal("1", EventSink.Property(_sink.Events[3], "Count"));
        Assert.Empty(_sink.Events[4].Properties.Keys.Intersect(["Count", "Capacity"]));
    }

    [Fact]
    public void PushObject_puts_prefixed_properties_on_the_events_of_its_block_only()
    {
        using (SerilogContextExtensions.PushObject(new { A = 1, B = 2, C = 3 }, "X"))
            _serilog.Information("inside");
        _serilog.Information("after");

        Assert.Equal(["XA", "XB", "XC"], _sink.Events[0].Properties.Keys.Order());
        Assert.Empty(_sink.Events[1].Properties);

        using (SerilogContextExtensions.PushObject(new List<int> { 4 }, "L"))
            _serilog.Information("list");
        Assert.Equal("1", EventSink.Property(_sink.Events[2], "LCount"));
    }

    [Fact]
    public void PushObject_pushes_nothing_for_null_or_simple_values()
    {
        using (SerilogContextExtensions.PushObject(null, "X"))
        using (SerilogContextExtensions.PushObject("text"))
            _serilog.Information("inside");

        Assert.Empty(_sink.Events[0].Properties);
    }

    [Fact]
    public void Scope_pairs_become_tags_of_the_current_span()
    {
        using var source = new ActivitySource("scope-test");
        using var listener = new ActivityListener
        {
            ShouldListenTo = s => s == source,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData
        };
        ActivitySource.AddActivityListener(listener);
        using var factory = LoggerFactory.Create(b => b.AddProvider(new ContextLoggerProvider()));
        var logger = factory.CreateLogger("scopes");

        using var activity = source.StartActivity("request")!;
        using (logger.BeginScope("Order {OrderId}", 7))
        using (logger.BeginScope("plain text"))
            logger.LogInformation("inside");

        Assert.Equal(7, activity.GetTagItem("OrderId"));
        Assert.Null(activity.GetTagItem("{OriginalFormat}"));
    }

    private sealed class RecordingPusher : IPropertyPusher
    {
        public object? Pushed { get; private set; }

        public IDisposable PushObject(object? obj)
        {
            Pushed = obj;
            return new MemoryStream();
        }
    }
}
