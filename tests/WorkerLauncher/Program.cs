// The worker branch of Ralnovia.App's Program.Main, alone.
if (args is ["--local-recognition-worker", var pipeName])
    return Ralnovia.LocalRecognition.WorkerHost.Run(pipeName);
return 2;
