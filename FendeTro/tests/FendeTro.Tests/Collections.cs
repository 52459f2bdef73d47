namespace FendeTro.Tests;

/// <summary>Tests that write the app's files in its local folder run one at a time.</summary>
[CollectionDefinition("LocalFolder", DisableParallelization = true)]
public class LocalFolderCollection { }
