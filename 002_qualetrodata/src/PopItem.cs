/*
 * A plain data holder for one POP message entry: its UIDL, size and deletion flag.
 */
namespace qualetro.data;

public class PopItem : IPopItem
{
    public string UIDL { get; set; }
    public int Size { get; set; }
    public bool Deleted { get; set; }
}
