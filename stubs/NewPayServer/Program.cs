// Stand-in of the NewPay payment service: keeps its sales in memory and answers the protocol of ../shared/DESIGN.md.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

var app = WebApplication.Create(args);
app.UseWebSockets();
var sales = new ConcurrentDictionary<string, Sale>();

app.MapPost("/payments", (CreateRequest request, HttpRequest http) =>
{
    if (request.Amount <= 0)
        return Results.Json(new { code = 1, codeError = 1, error = "Сумма платежа должна быть больше нуля" });

    var sale = new Sale();
    sales[sale.Token] = sale;
    return Results.Json(new
    {
        code = 0,
        codeError = 0,
        saleToken = sale.Token,
        qrKey = $"{http.Scheme}://{http.Host}/qr/{sale.Token}",
        dataSocket = new { webWocketServer = $"ws://{http.Host}/ws" }
    });
});
app.MapGet("/payments/{token}", (string token) => Answer(token, sale => { }));
app.MapPost("/payments/{token}/return", (string token) => Answer(token, sale => sale.Finish(2)));
app.MapPost("/qr/{token}", (string token) => Answer(token, sale =>
{
    if (sale.Status == 0)
        sale.Finish(1);
}));
app.Map("/ws", async (HttpContext context) =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[256];
    var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
    if (sales.TryGetValue(Encoding.UTF8.GetString(buffer, 0, received.Count), out var sale))
    {
        var status = sale.Status != 0 ? sale.Status : await sale.Finished.Task.WaitAsync(context.RequestAborted);
        await socket.SendAsync(Encoding.UTF8.GetBytes(status == 1 ? "{\"result\":true}" : "{\"result\":false}"),
            WebSocketMessageType.Text, true, context.RequestAborted);
    }
    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
});
app.Run();

IResult Answer(string token, Action<Sale> change)
{
    if (!sales.TryGetValue(token, out var sale))
        return Results.Json(new { code = 1, error = "Платеж не найден" });

    lock (sale)
        change(sale);
    return Results.Json(new { code = 0, status = sale.Status, result = sale.Status == 1 });
}

record CreateRequest(decimal Amount);

class Sale
{
    public string Token { get; } = Guid.NewGuid().ToString("N");
    public int Status { get; private set; }
    public TaskCompletionSource<int> Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Finish(int status)
    {
        Status = status;
        Finished.TrySetResult(status);
    }
}
