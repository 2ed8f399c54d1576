/*
 * Models a queue of file transfers whose items move from Waiting to Running and then to a final
 * state. Each change raises a notification with a null property name, so bound views refresh every
 * property. RunAsync runs the items that were waiting when it started, one at a time, passing each
 * to the supplied delegate with a token linked to both the queue token and the item's own.
 * Cancelling an item ends only that item, while cancelling the queue marks the current item
 * cancelled and rethrows. Retry gives the item a fresh token source so it can be run again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ElbeLor.Core;

public enum TransferStatus{Waiting,Running,Completed,Cancelled,Failed}

public sealed class TransferQueueItem:INotifyPropertyChanged
{
    CancellationTokenSource _cancel=new();
    readonly System.Diagnostics.Stopwatch _clock=new();
    public TransferQueueItem(string kind,string source,string destination,long size)
    {
        Kind=kind;Source=source;Destination=destination;Size=size;
    }
    public string Kind{get;}
    public string Source{get;}
    public string Destination{get;}
    public string Name=>Path.GetFileName(Source.Replace('/',Path.DirectorySeparatorChar));
    public string Direction=>Kind=="upload"?"ارسال":"دریافت";
    public long Size{get;}
    public long Bytes{get;private set;}
    public TransferStatus Status{get;private set;}
    public string Error{get;private set;}="";
    /// <summary>
    /// A completed item reads 100 whatever its byte count; for example 512 of 2048 bytes gives 25.
    /// </summary>
    public double Percent=>Status==TransferStatus.Completed?100:Size==0?0:Math.Min(100,Bytes*100.0/Size);
    public bool CanCancel=>Status is TransferStatus.Waiting or TransferStatus.Running;
    public bool CanRetry=>Status is TransferStatus.Failed or TransferStatus.Cancelled;
    public string StatusText=>Status switch{TransferStatus.Waiting=>"در صف",TransferStatus.Running=>"در حال انتقال",TransferStatus.Completed=>"کامل شد",TransferStatus.Cancelled=>"لغو شد",_=>"ناموفق"};
    public string Detail
    {
        get
        {
            if(Status==TransferStatus.Failed)return Error;
            var rate=_clock.Elapsed.TotalSeconds>.1?Bytes/_clock.Elapsed.TotalSeconds:0;
            // The remaining time is capped at 86399 seconds, and the mm:ss format drops hours, so
            // 3700 seconds shows as 01:40.
            var remaining=rate>0&&Size>Bytes?TimeSpan.FromSeconds(Math.Min(86399,(Size-Bytes)/rate)).ToString("mm\\:ss"):"—";
            return Status==TransferStatus.Running?$"{Percent:N0}٪ · {rate/1024:N0} KB/s · باقی‌مانده {remaining}":StatusText;
        }
    }
    internal CancellationToken Token=>_cancel.Token;
    public void Cancel()
    {
        if(!CanCancel)return;
        _cancel.Cancel();
        // A running item is only signalled here, and RunAsync marks it Cancelled once the transfer
        // stops; a waiting item is finished at once.
        if(Status==TransferStatus.Waiting)Finish(TransferStatus.Cancelled);
    }
    public void Retry()
    {
        if(!CanRetry)return;
        // The cancelled source cannot be reset, so it is replaced before the item returns to
        // Waiting.
        _cancel.Dispose();
        _cancel=new();
        Bytes=0;Error="";
        _clock.Reset();
        Finish(TransferStatus.Waiting);
    }
    internal void Begin()
    {
        Status=TransferStatus.Running;Bytes=0;_clock.Restart();Notify();
    }
    public void Progress(long count)
    {
        if(Status!=TransferStatus.Running)return;
        Bytes=Math.Clamp(count,0,Size);
        Notify();
    }
    internal void Finish(TransferStatus status,string error="")
    {
        Status=status;Error=error;_clock.Stop();
        if(status==TransferStatus.Completed)Bytes=Size;
        Notify();
    }
    void Notify()=>PropertyChanged?.Invoke(this,new(null));
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class TransferQueue
{
    public ObservableCollection<TransferQueueItem>Items{get;}=new();
    public bool IsRunning{get;private set;}
    public async Task RunAsync(Func<TransferQueueItem,CancellationToken,Task>transfer,CancellationToken token)
    {
        if(IsRunning)return;
        IsRunning=true;
        try
        {
            foreach(var item in Items.Where(i=>i.Status==TransferStatus.Waiting).ToArray())
            {
                token.ThrowIfCancellationRequested();
                // This status is checked again because an item may have been cancelled after the
                // list was taken.
                if(item.Status!=TransferStatus.Waiting)continue;
                using var current=CancellationTokenSource.CreateLinkedTokenSource(token,item.Token);
                item.Begin();
                // Checking the token after the await records the item as cancelled even when the
                // delegate returns normally after cancellation.
                try{await transfer(item,current.Token);current.Token.ThrowIfCancellationRequested();item.Finish(TransferStatus.Completed);}
                catch(OperationCanceledException)when(item.Token.IsCancellationRequested&&!token.IsCancellationRequested)
                {item.Finish(TransferStatus.Cancelled);}
                catch(OperationCanceledException){item.Finish(TransferStatus.Cancelled);throw;}
                catch(Exception ex){item.Finish(TransferStatus.Failed,ex.Message);}
            }
        }
        finally{IsRunning=false;}
    }
}
