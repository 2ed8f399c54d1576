/*
 * Tracks the support peers and a shared chat log for one session, keyed by peer id. Handle checks
 * the id, then opens, refreshes or closes a peer. Every status it returns comes from Snapshot,
 * which first drops peers not seen for more than 20 seconds. Peer and customer messages share one
 * serial counter and a cap of 100 entries.
 */
namespace ElbeLor.Core;

public sealed record SupportSessionStatus(bool AllowControl,bool AllowFiles,bool AllowClipboard,SupportPeer[] Peers,SupportMessage[] Messages,bool NativeReady=false,string? ClientVersion=null,int ClipboardProtocol=0,long ChatRevision=0);
public sealed record SupportSessionRequest(string Id,string Name="",string? Message=null);

public sealed class SupportSessionState
{
    readonly Dictionary<string,SupportPeer> _peers=new();
    readonly List<SupportMessage> _messages=new();
    long _serial,_chatRevision;

    public bool AllowControl{get;set;}=true;
    public bool AllowFiles{get;set;}=true;
    public bool AllowClipboard{get;set;}=true;

    public SupportSessionStatus Snapshot(DateTime? utcNow=null)
    {
        var now=utcNow??DateTime.UtcNow;
        // Pruning is a side effect of every snapshot, and the strict greater-than keeps a peer
        // last seen exactly 20 seconds ago while dropping one seen 21 seconds ago; ToArray lets
        // the loop remove entries without changing the dictionary it is reading.
        foreach(var peer in _peers.Values.Where(p=>now-p.LastSeenUtc>TimeSpan.FromSeconds(20)).ToArray())_peers.Remove(peer.Id);
        return new(AllowControl,AllowFiles,AllowClipboard,_peers.Values.ToArray(),_messages.ToArray(),ChatRevision:_chatRevision);
    }

    public SupportSessionStatus Handle(string operation,SupportSessionRequest request)
    {
        if(!ScreenClipboardRules.IsId(request.Id))throw new InvalidDataException("شناسهٔ جلسه معتبر نیست.");
        if(operation=="session-close"){_peers.Remove(request.Id);return Snapshot();}
        if(operation=="session-open")
        {
            var name=request.Name.Trim();
            if(name.Length is <1 or >80)throw new InvalidDataException("نام کارشناس معتبر نیست.");
            if(!_peers.ContainsKey(request.Id))
            {
                // Snapshot runs here so stale peers are pruned before the cap of 8 is checked;
                // reopening an existing id skips the cap and keeps its first name.
                if(Snapshot().Peers.Length>=8)throw new InvalidOperationException("تعداد جلسات هم‌زمان بیش از حد مجاز است.");
                _peers[request.Id]=new(request.Id,name,DateTime.UtcNow,DateTime.UtcNow);
            }
        }
        // Any operation other than session-open fails here for an unknown or expired id, and a
        // successful call refreshes the peer's last-seen time.
        if(!_peers.TryGetValue(request.Id,out var peer))throw new InvalidOperationException("جلسهٔ پشتیبانی منقضی شده است.");
        _peers[request.Id]=peer with{LastSeenUtc=DateTime.UtcNow};
        if(operation=="chat-open")_chatRevision++;
        if(operation=="chat-send")AddMessage(request.Id,peer.Name,request.Message??"");
        return Snapshot();
    }

    public void CustomerMessage(string text)=>AddMessage("customer","مشتری",text);

    void AddMessage(string id,string sender,string text)
    {
        text=text.Trim();
        if(text.Length is <1 or >2000)throw new InvalidDataException("پیام باید بین یک تا ۲۰۰۰ نویسه باشد.");
        _messages.Add(new(++_serial,id,sender,text,DateTime.UtcNow));
        // Only the newest 100 messages are kept, so the 101st add drops the oldest one while
        // serial numbers keep rising.
        if(_messages.Count>100)_messages.RemoveRange(0,_messages.Count-100);
    }
}
