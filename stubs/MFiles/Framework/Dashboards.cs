// Stand-in for the vault application framework's dashboard types (MFiles.VAF.Configuration.Domain.Dashboards
// and MFiles.VAF.Extensions.Dashboards): each renders itself to HTML as an administrator sees it.
// Not the vendor's library; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MFiles.VAF.Configuration.Domain.Dashboards
{
    public interface IDashboardContent
    {
        string ToXmlString();
    }

    public static class DashboardHtml
    {
        public static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);

        public static string Attributes(IDictionary<string, string> styles, IDictionary<string, string> attributes)
        {
            var sb = new StringBuilder();
            if (styles?.Count > 0)
                sb.Append($" style=\"{Encode(string.Join(" ", styles.Select(s => $"{s.Key}: {s.Value};")))}\"");
            foreach (var a in attributes ?? new Dictionary<string, string>())
                sb.Append($" {a.Key}=\"{Encode(a.Value)}\"");
            return sb.ToString();
        }
    }

    public class DashboardContentCollection : List<IDashboardContent>, IDashboardContent
    {
        public string ToXmlString() => string.Concat(this.Where(c => c != null).Select(c => c.ToXmlString()));
    }

    /// <summary>Markup given as it is.</summary>
    public class DashboardCustomContent : IDashboardContent
    {
        public DashboardCustomContent(string content) => Content = content;
        public string Content { get; set; }
        public virtual string ToXmlString() => $"<div class=\"custom-content\">{Content}</div>";
    }

    public abstract class DashboardCommand
    {
        public string Title { get; set; }
        public string ToolTip { get; set; }
        public abstract string ToXmlString();
    }

    public class DashboardListItem : IDashboardContent
    {
        public string Title { get; set; }
        public List<DashboardCommand> Commands { get; set; } = new List<DashboardCommand>();
        public IDashboardContent InnerContent { get; set; }

        public virtual string ToXmlString() =>
            $"<li class=\"list-item\"><div class=\"title\">{Title}</div>" +
            (Commands?.Count > 0 ? $"<div class=\"commands\">{string.Concat(Commands.Select(c => c.ToXmlString()))}</div>" : "") +
            (InnerContent == null ? "" : $"<div class=\"inner\">{InnerContent.ToXmlString()}</div>") + "</li>";
    }

    public class DashboardList : IDashboardContent
    {
        public List<DashboardListItem> Items { get; set; } = new List<DashboardListItem>();
        public string ToXmlString() => $"<ul class=\"list\">{string.Concat(Items.Select(i => i.ToXmlString()))}</ul>";
    }

    public class DashboardPanel : IDashboardContent
    {
        public string Title { get; set; }
        public IDashboardContent InnerContent { get; set; }
        public virtual string ToXmlString() =>
            $"<div class=\"panel\"><h2>{Title}</h2>{InnerContent?.ToXmlString()}</div>";
    }

    public enum DashboardTableRowType
    {
        Header,
        Contents
    }

    public class DashboardTableCell
    {
        public IDashboardContent Content { get; set; }
        public string Text { get; set; }
    }

    public class DashboardTableRow
    {
        public DashboardTableRowType RowType { get; set; }
        public List<DashboardTableCell> Cells { get; } = new List<DashboardTableCell>();
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public void AddCells(params string[] texts)
        {
            foreach (var text in texts)
                AddCell(text);
        }

        public DashboardTableCell AddCell(string text)
        {
            var cell = new DashboardTableCell { Text = text };
            Cells.Add(cell);
            return cell;
        }

        public DashboardTableCell AddCell(IDashboardContent content)
        {
            var cell = new DashboardTableCell { Content = content };
            Cells.Add(cell);
            return cell;
        }

        public string ToXmlString()
        {
            var tag = RowType == DashboardTableRowType.Header ? "th" : "td";
            return $"<tr{DashboardHtml.Attributes(null, Attributes)}>" +
                   string.Concat(Cells.Select(c => $"<{tag}>{c.Content?.ToXmlString() ?? c.Text}</{tag}>")) + "</tr>";
        }
    }

    public class DashboardTable : IDashboardContent
    {
        public List<DashboardTableRow> Rows { get; } = new List<DashboardTableRow>();
        public Dictionary<string, string> Styles { get; } = new Dictionary<string, string>();

        public DashboardTableRow AddRow(DashboardTableRowType rowType = DashboardTableRowType.Contents)
        {
            var row = new DashboardTableRow { RowType = rowType };
            Rows.Add(row);
            return row;
        }

        public string ToXmlString() =>
            $"<table{DashboardHtml.Attributes(Styles, null)}>{string.Concat(Rows.Select(r => r.ToXmlString()))}</table>";
    }
}

namespace MFiles.VAF.Extensions.Dashboards
{
    using MFiles.VAF.Configuration.Domain.Dashboards;

    public enum DashboardCommandWithIconStyle
    {
        IconOnly,
        BackgroundImage
    }

    public class DashboardPanelEx : DashboardPanel { }

    public class DashboardListItemEx : DashboardListItem { }

    /// <summary>A button that runs the domain command with the given ID.</summary>
    public class DashboardDomainCommandEx : DashboardCommand
    {
        public string DomainCommandID { get; set; }
        public string Icon { get; set; }
        public DashboardCommandWithIconStyle CommandWithIconStyle { get; set; }

        /// <summary>
        /// CommandWithIconStyle is ignored in this stub: an icon is always drawn as a background
        /// image with the title shown. In the framework, IconOnly shows the icon without the title.
        /// </summary>
        public override string ToXmlString()
        {
            var icon = string.IsNullOrEmpty(Icon) ? "" : $" style=\"background-image: url('{DashboardHtml.Encode(DashboardHelpersEx.ImageFileToDataUri(Icon))}')\"";
            return $"<button class=\"command\" data-domain-command-id=\"{DashboardHtml.Encode(DomainCommandID)}\" title=\"{DashboardHtml.Encode(ToolTip)}\"{icon}>{DashboardHtml.Encode(Title)}</button>";
        }
    }

    public class DashboardCustomContentEx : DashboardCustomContent
    {
        public DashboardCustomContentEx(string content) : base(content) { }
        /// <summary>An image shown before the content, as a data URI.</summary>
        public string Icon { get; set; }

        public override string ToXmlString() =>
            string.IsNullOrEmpty(Icon) ? base.ToXmlString() : $"<div class=\"custom-content\"><img src=\"{Icon}\" alt=\"\"/>{Content}</div>";
    }

    public static class DashboardHelpersEx
    {
        /// <summary>The application's folder, where its images are; the assembly's folder unless set.</summary>
        public static string ApplicationDirectory { get; set; } = AppContext.BaseDirectory;

        /// <summary>Reads an image relative to the application's folder (or a data URI as it is) into a data URI; null when there is no such file.</summary>
        public static string ImageFileToDataUri(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith("data:", StringComparison.Ordinal)) return path;
            var full = Path.Combine(ApplicationDirectory, path.Replace('\\', '/'));
            if (!File.Exists(full)) return null;
            var mime = Path.GetExtension(full).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream"
            };
            return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(full))}";
        }
    }
}
