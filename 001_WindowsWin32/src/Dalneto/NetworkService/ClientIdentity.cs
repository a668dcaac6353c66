namespace Dalneto.NetworkService;

public class ClientIdentity
{
    public string AppId => throw new NotImplementedException();
    public string Root => throw new NotImplementedException();
    public string Sid => throw new NotImplementedException();
}
