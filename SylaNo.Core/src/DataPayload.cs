using System.Text.Json.Nodes;

namespace SylaNo.Core;

/// <summary>
/// Данные для страницы обоев (velveroData): загрузка, память, имена, температуры, диски;
/// с 1.6 — все видеокарты и скорость сети.
/// </summary>
public static class DataPayload
{
    /// <summary>
    /// cpu/gpu — загрузка в %, ram — занятая память в %, ramUsed/ramTotal — ГБ;
    /// температура null — датчика нет (страница ставит прочерк).
    /// </summary>
    public static JsonObject Build(double cpu, double gpu, int ramPct, string? cpuName, string? gpuName,
                                   double usedGb, double totalGb, double? cpuTemp, double? gpuTemp, JsonArray? drives)
        => new JsonObject
        {
            ["cpu"] = Math.Round(cpu),
            ["gpu"] = Math.Round(gpu),
            ["ram"] = ramPct,
            ["ramUsed"] = Math.Round(usedGb, 1),
            ["ramTotal"] = Math.Round(totalGb, 1),
            ["cpuName"] = cpuName ?? "",
            ["gpuName"] = gpuName ?? "",
            ["cpuTemp"] = Temp(cpuTemp),
            ["gpuTemp"] = Temp(gpuTemp),
            ["drives"] = drives ?? new JsonArray(),
        };

    /// <summary>
    /// gpus — каждая видеокарта (name коротко, kind, load, temp, active), gpuActive — индекс выбранной
    /// (−1 — нет); net — скорость сети в МБ/с: dn приём, up отдача.
    /// </summary>
    public static void AddV16(JsonObject payload, IReadOnlyList<GpuReading>? adapters, int active, double dn, double up)
    {
        var gpus = new JsonArray();
        for (int i = 0; i < (adapters?.Count ?? 0); i++)
        {
            var g = adapters![i];
            gpus.Add(new JsonObject
            {
                ["name"] = GpuNames.Short(g.Name),
                ["kind"] = g.Kind,
                ["load"] = Math.Round(g.Load),
                ["temp"] = Temp(g.Temp),
                ["active"] = i == active,
            });
        }
        payload["gpus"] = gpus;
        payload["gpuActive"] = active;
        payload["net"] = new JsonObject { ["dn"] = Math.Round(dn, 2), ["up"] = Math.Round(up, 2) };
    }

    private static JsonNode? Temp(double? t) => t.HasValue ? JsonValue.Create(Math.Round(t.Value)) : null;
}
