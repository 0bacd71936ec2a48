/*
 * Checks that SystemMessageService reads system-message.json from the LIVE or DEV folder according
 * to its flag, returns null when the file is absent, and accepts severity either as a name or as a
 * number.
 */
using System.Text;
using RalleVex.Core.Models;
using RalleVex.Core.Services;

namespace RalleVex.Tests.Core;

[Collection("ftp")]
public sealed class SystemMessageFtpTests
{
    private readonly FtpServer _ftp;

    public SystemMessageFtpTests(FtpServer ftp)
    {
        _ftp = ftp;
        _ftp.Clear();
    }

    [Fact]
    public async Task EachChannelReadsItsOwnMessageAndNoFileGivesNull()
    {
        var service = new SystemMessageService("127.0.0.1");
        // On a cleared server the missing file gives null rather than an error.
        Assert.Null(await service.TryDownloadAsync(false));

        _ftp.Write("LIVE/system-message.json", Encoding.UTF8.GetBytes("""{"isActive":true,"severity":"warning","message":"Wartung um 20 Uhr"}"""));
        _ftp.Write("DEV/system-message.json", Encoding.UTF8.GetBytes("""{"isActive":true,"severity":2,"message":"Dev-Server neu"}"""));

        var live = await service.TryDownloadAsync(false);
        var dev = await service.TryDownloadAsync(true);

        Assert.Equal((true, SystemMessageSeverity.Warning, "Wartung um 20 Uhr"), (live!.IsActive, live.Severity, live.Message));
        Assert.Equal((SystemMessageSeverity.Critical, "Dev-Server neu"), (dev!.Severity, dev.Message));
    }
}
