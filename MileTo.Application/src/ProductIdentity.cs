/*
 * Constants for the product name, executable, data folders and project-file description. The
 * development data folder is the normal folder name plus "-Dev", giving "MileTo-Dev", and the
 * project description becomes "Proyecto de MileTo". An environment variable name is also defined
 * for the development profile.
 */
namespace MileTo;

public static class ProductIdentity
{
    public const string ProductName = "MileTo";
    public const string CompanyName = "RaldeDor";
    public const string ExecutableName = "MileTo";
    public const string AppDataFolderName = "MileTo";
    public const string DevAppDataFolderName = AppDataFolderName + "-Dev";
    public const string LegacyAppDataFolderName = "MileToPRO";
    public const string DevelopmentProfileFolderName = "dev";
    public const string DevelopmentProfileEnvironmentVariable = "TORMETOR_PROFILE";
    public const string ProjectFileDescription = "Proyecto de " + ProductName;
}
