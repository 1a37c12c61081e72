// Stand-in for the mshtml interop assembly of Internet Explorer's HTML document, which is not
// available here. It declares only the interfaces, members and document events the application
// uses, under the interop's own names, so that the application compiles. The WebBrowser control
// supplies the real objects on Windows.
namespace mshtml
{
    public interface IHTMLElement
    {
        string className { get; }
        string innerText { get; }
        string innerHTML { get; set; }
        void scrollIntoView(object varargStart);
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
    }

    public interface IHTMLEventObj
    {
        IHTMLElement srcElement { get; }
        int keyCode { get; set; }
        object returnValue { get; set; }
    }

    public delegate void HTMLDocumentEvents2_onmousedownEventHandler(IHTMLEventObj pEvtObj);
    public delegate void HTMLDocumentEvents2_onkeydownEventHandler(IHTMLEventObj pEvtObj);
    public delegate bool HTMLDocumentEvents2_onclickEventHandler(IHTMLEventObj pEvtObj);
    public delegate bool HTMLDocumentEvents2_ondblclickEventHandler(IHTMLEventObj pEvtObj);
    public delegate bool HTMLDocumentEvents2_oncontextmenuEventHandler(IHTMLEventObj pEvtObj);
    public delegate bool HTMLDocumentEvents2_ondragstartEventHandler(IHTMLEventObj pEvtObj);

    public interface HTMLDocumentEvents2_Event
    {
        event HTMLDocumentEvents2_onmousedownEventHandler onmousedown;
        event HTMLDocumentEvents2_onkeydownEventHandler onkeydown;
        event HTMLDocumentEvents2_onclickEventHandler onclick;
        event HTMLDocumentEvents2_ondblclickEventHandler ondblclick;
        event HTMLDocumentEvents2_oncontextmenuEventHandler oncontextmenu;
        event HTMLDocumentEvents2_ondragstartEventHandler ondragstart;
    }
}
