/*
 * Contract that maps a file path to a ProjectFileFormat value, which may be Unknown.
 */
using MileTo;

namespace MileTo;

public interface IProjectFileFormatDetector
{
    ProjectFileFormat Detect(string path);
}
