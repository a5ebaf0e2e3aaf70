// Stand-in for the plug-in's web back end: see StandInServer.cs.
StandInServer.Create(args).Run();
