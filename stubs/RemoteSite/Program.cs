// STAND-IN for the remote website; everything is in Site.cs.
RemoteSite.Site.Build(args).Run();
