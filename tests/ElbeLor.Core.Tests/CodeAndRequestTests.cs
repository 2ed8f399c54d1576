using ElbeLor.Core;

namespace ElbeLor.Core.Tests;

public class CodeAndRequestTests
{
    [Fact]
    public void SessionCodeRoundTripsThroughFormatAndAgentName()
    {
        var code = SessionCode.Generate();
        Assert.Matches("^[0-9]{9}$", code);
        Assert.Equal(code, SessionCode.Normalize(SessionCode.Format(code)));
        Assert.Equal($"{code[..3]}-{code[3..6]}-{code[6..]}", SessionCode.Format(code));
        Assert.Equal("TALRODEX-" + code, SessionCode.ToAgentName(code));
        Assert.Equal(code, SessionCode.FromAgentName("talrodex-" + code));
        Assert.Null(SessionCode.FromAgentName("TALRODEX-12345678"));
        Assert.Throws<ArgumentException>(() => SessionCode.ToAgentName("12345"));
        Assert.Equal(["123456789", "987654321"], SessionCode.ExtractFrom("call 123 456 789, then 987-654-321 or 1234567890"));
    }

    [Fact]
    public void RequestDetailsNormalizeDigitsAndRefuseLetters()
    {
        Assert.Equal("0912 345", new SupportRequestDetails("123-456-789", " ۰۹۱۲ ٣٤٥ ", null).Phone);
        var letters = Assert.Throws<ArgumentException>(() => new SupportRequestDetails("123456789", "abc", ""));
        Assert.StartsWith("شماره تماس را با رقم", letters.Message);
        Assert.Throws<ArgumentException>(() => new SupportRequestDetails("123456789", "()-", ""));
    }

    [Fact]
    public void HelpMessageParsesBackAndOtherFormatsAreRefused()
    {
        var details = new SupportRequestDetails("123456789", "+98 21", "صفحه سیاه است\r\nلطفاً کمک کنید");
        Assert.True(SupportRequestDetails.TryParse(details.ToHelpMessage(), out var parsed));
        Assert.Equal(details, parsed);
        Assert.False(SupportRequestDetails.TryParse(details.ToHelpMessage().Replace("PDeskRequest/1:", "PDeskRequest/2:"), out _));
        Assert.False(SupportRequestDetails.TryParse("PDeskRequest/1:{\"code\":\"123-456-789\",\"phone\":\"\",\"text\":\"\"}", out _));
        Assert.False(SupportRequestDetails.TryParse("PDeskRequest/1:not json", out _));
    }

    [Fact]
    public void NodeCodesPreferTheAgentNameOverHelpRequests()
    {
        var help = new SupportRequestDetails("222333444", "021", "printer").ToHelpMessage();
        var agent = new MeshCentralNode("node//a", "TALRODEX-111222333", "mesh//m", 1, "Windows", [help]);
        Assert.True(agent.IsOnline && agent.IsElbeLorAgent);
        Assert.Equal(["111222333"], agent.GetSupportCodes());

        var device = agent with { Name = "OFFICE-PC", ConnectionState = 0 };
        Assert.False(device.IsOnline || device.IsElbeLorAgent);
        Assert.Equal(["222333444"], device.GetSupportCodes());
        Assert.Equal(["555666777"], (device with { HelpRequests = ["my code is 555 666 777"] }).GetSupportCodes());
        Assert.Equal("printer", device.GetRequestDetails("222-333-444")!.Description);
        Assert.Null(device.GetRequestDetails("999999999"));
    }

    [Fact]
    public void ServerUrlsBecomeControlAndDevicePages()
    {
        Assert.Equal("wss://help.example/mesh/control.ashx", MeshCentralUrl.BuildControlWebSocketUri("https://help.example/mesh?x=1").ToString());
        Assert.Equal("ws://help.example:8080/control.ashx", MeshCentralUrl.BuildControlWebSocketUri("http://help.example:8080").ToString());
        Assert.Equal("https://help.example/?viewmode=11&gotonode=Ab$@_-1&hide=31",
            MeshCentralUrl.BuildDevicePageUri("help.example", "node//Ab$@_-1").ToString());
        Assert.Throws<ArgumentException>(() => MeshCentralUrl.BuildDevicePageUri("help.example", "node//a&b=c"));
        Assert.Throws<ArgumentException>(() => MeshCentralUrl.NormalizeServerUri("ftp://help.example"));
    }
}
