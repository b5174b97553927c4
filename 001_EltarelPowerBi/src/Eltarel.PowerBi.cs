using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Eltarel.PowerBi.Design;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Report;

namespace Eltarel.PowerBi;

/// <summary>
/// A failure the caller can understand: the conversation with the author is about reports and data, never
/// about the file formats underneath them.
/// </summary>
public sealed class PowerBiException : Exception
{
    public PowerBiException(string code, string message) : base(message)
    {
        Code = code;
    }

    public PowerBiException(string code, string message, Exception innerException) : base(message, innerException)
    {
        Code = code;
    }

    public PowerBiException() : base("The Power BI operation failed.")
    {
        Code = "powerbi_error";
    }

    public PowerBiException(string message) : base(message)
    {
        Code = "powerbi_error";
    }

    public PowerBiException(string message, Exception innerException) : base(message, innerException)
    {
        Code = "powerbi_error";
    }

    /// <summary>A stable, machine-readable reason (for example, <c>report_not_found</c>).</summary>
    public string Code { get; }
}

public sealed record ProjectSummary(
    string Name,
    string Title,
    string Directory,
    int Tables,
    int Measures,
    int Pages,
    int Visuals,
    DateTimeOffset ModifiedAtUtc,
    string? PbixFile,
    bool PbixIsCurrent);

/// <summary>
/// Resolves report names to folders under Root and reads, lists and writes their project files;
/// Root is made absolute once, so later changes to the working directory do not move it.
/// </summary>
public sealed class PowerBiWorkspace
{
    /// <summary>The project file inside every report folder.</summary>
    public const string ProjectFileName = "eltarel-report.json";

    /// <param name="root">
    /// The folder in which reports live, one directory per report.
    /// </param>
    public PowerBiWorkspace(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
        Templates = new TemplateCatalog(Path.Combine(Root, "_templates"));
    }

    public string Root { get; }

    /// <summary>The templates that can be placed on a page.</summary>
    public TemplateCatalog Templates { get; }

    /// <summary>The folder that holds the custom visuals.</summary>
    public string VisualsDirectory => Path.Combine(Root, "_visuals");

    /// <summary>
    /// The name is passed through Naming.ToProjectName, so a title and its normalised name can lead
    /// to the same folder.
    /// </summary>
    public string DirectoryOf(string projectName) => Path.Combine(Root, Naming.ToProjectName(projectName));

    public bool Exists(string projectName) => File.Exists(Path.Combine(DirectoryOf(projectName), ProjectFileName));

    /// <summary>Every report that could be opened, in order of folder name.</summary>
    public IReadOnlyList<ProjectSummary> List()
    {
        if (!Directory.Exists(Root))
            return [];
        var summaries = new List<ProjectSummary>();
        // Ordinal, case-insensitive ordering keeps the list stable across platforms whose
        // directory enumeration order differs.
        foreach (var directory in Directory.EnumerateDirectories(Root).Order(StringComparer.OrdinalIgnoreCase))
        {
            // Folders without a project file, such as _templates and _visuals, are skipped before
            // any reading is attempted.
            if (!File.Exists(Path.Combine(directory, ProjectFileName)))
                continue;
            try
            {
                summaries.Add(Summarise(Read(directory), directory));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // A half-written or foreign directory is not listed as a report.
            }
        }
        return summaries;
    }

    /// <summary>
    /// Opens a report by its name or by its title: a report is asked about in the words the person in the
    /// conversation would use, not by the folder it happens to live in.
    /// </summary>
    public PowerBiProject Load(string nameOrTitle)
    {
        if (string.IsNullOrWhiteSpace(nameOrTitle))
            throw new PowerBiException("report_required", "Name the report to work on.");

        // A direct folder hit wins before any title search, so a name is never reported as
        // ambiguous.
        var byName = DirectoryOf(nameOrTitle);
        if (File.Exists(Path.Combine(byName, ProjectFileName)))
            return Read(byName);

        // Both sides are compared after trimming the input and ignoring case, so " Sales " finds a
        // report titled "sales".
        var matches = List().Where(project =>
                 string.Equals(project.Title, nameOrTitle.Trim(), StringComparison.OrdinalIgnoreCase)
              || string.Equals(project.Name, nameOrTitle.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Two or more matches are refused rather than one being picked, because the wrong report
        // would then be changed.
        return matches.Length switch
        {
            1 => Read(matches[0].Directory),
            0 => throw new PowerBiException("report_not_found",
                     $"There is no report named '{nameOrTitle}'. Existing reports: {Join(List().Select(project => project.Name))}."),
            _ => throw new PowerBiException("report_ambiguous",
                     $"More than one report is titled '{nameOrTitle}'. Use the report's name instead: {Join(matches.Select(project => project.Name))}.")
        };
    }

    /// <summary>
    /// Renders the PBIR files of the report, then writes the project file beside them through a temporary
    /// file, so the project file is never left half-written.
    /// </summary>
    public RenderedProject Save(PowerBiProject project, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        var now = (clock ?? TimeProvider.System).GetUtcNow();
        // A default CreatedAtUtc marks a project that was never saved; after the first save it is
        // kept.
        if (project.CreatedAtUtc == default)
            project.CreatedAtUtc = now;
        project.ModifiedAtUtc = now;

        var directory = DirectoryOf(project.Name);
        Directory.CreateDirectory(directory);
        // Rendering runs before the project file is written, so an exception while rendering
        // leaves the previous project file in place.
        var rendered = ProjectRenderer.Render(project, directory);

        var file = Path.Combine(directory, ProjectFileName);
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(project, ProjectJson.Options));
        // Replacing the file in one move means readers see either the old or the new content,
        // never a partial write.
        File.Move(temporary, file, overwrite: true);
        return rendered;
    }

    /// <summary>
    /// Re-renders a report into its folder without writing its project file.
    /// </summary>
    public RenderedProject Rerender(PowerBiProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return ProjectRenderer.Render(project, DirectoryOf(project.Name));
    }

    /// <summary>
    /// The newest Power BI Desktop document (<c>.pbix</c>) in the report's folder, or null when there is none.
    /// </summary>
    public string? FindPbix(string projectName)
    {
        var directory = DirectoryOf(projectName);
        if (!Directory.Exists(directory))
            return null;
        // When several .pbix files are present, the one written most recently is returned.
        return Directory.EnumerateFiles(directory, "*.pbix")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    public ProjectSummary Summarise(PowerBiProject project) => Summarise(project, DirectoryOf(project.Name));

    private ProjectSummary Summarise(PowerBiProject project, string directory)
    {
        var pbix = FindPbix(project.Name);
        return new ProjectSummary(
            project.Name, project.Title, directory,
            project.Tables.Count, project.Tables.Sum(table => table.Measures.Count),
            project.Pages.Count, project.Pages.Sum(page => page.Visuals.Count),
            project.ModifiedAtUtc, pbix,
            PbixIsCurrent: pbix is not null
                        && File.GetLastWriteTimeUtc(pbix) >= project.ModifiedAtUtc.UtcDateTime);
    }

    private static PowerBiProject Read(string directory)
    {
        var content = File.ReadAllText(Path.Combine(directory, ProjectFileName));
        return JsonSerializer.Deserialize<PowerBiProject>(content, ProjectJson.Options)
            ?? throw new PowerBiException("report_unreadable", $"The project file in '{directory}' is empty.");
    }

    private static string Join(IEnumerable<string> names)
    {
        var list = string.Join(", ", names);
        return list.Length == 0 ? "(none)" : list;
    }
}
