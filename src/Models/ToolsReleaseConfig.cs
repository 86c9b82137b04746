/*
 * Data types for tool installation state, online manual chapters, and the official tools manifest
 * with its category.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShortcutToolkit.Models
{
    public sealed class ToolInstallState
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Foo" and "foo" refer to the same tool.
        /// </summary>
        public Dictionary<string, InstalledToolState> Tools { get; set; } = new Dictionary<string, InstalledToolState>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class OnlineManualChapterDto
    {
        /// <summary>
        /// JsonProperty maps the snake_case JSON names, such as sort_order, onto these properties.
        /// </summary>
        [JsonProperty("slug")] public string Slug { get; set; } = "";
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("sort_order")] public int SortOrder { get; set; } = 0;
    }

    public class OfficialToolsManifest
    {
        public OfficialCategoryDefinition Category { get; set; } = new OfficialCategoryDefinition();
        public List<OfficialToolDefinition> Tools { get; set; } = new List<OfficialToolDefinition>();
    }

    public class OfficialCategoryDefinition
    {
        public string Id { get; set; } = "c_official_tools";
        public string Name { get; set; } = "官方工具";
        /// <summary>
        /// A default of -1000 would place this category ahead of any with a higher Order under an
        /// ascending sort.
        /// </summary>
        public int Order { get; set; } = -1000;
    }
}
