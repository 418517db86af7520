/*
 * Estimates each circuit's load in watts and derives its phase, current, breaker, differential,
 * conductor and conduit strings. It then adds these up into a board summary with per-phase loads,
 * demand, imbalance, main protections and feeder. Power comes from a declared value, then counted
 * artifacts and path features, then a default by circuit type. AutoBalancearFases writes FaseRst
 * on the board's circuits, and CalculateTableroSummary reads it back through ResolveCircuitPhase,
 * so balancing before summarising changes the phase split. The class holds no state apart from the
 * compiled regex.
 */
namespace MileTo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public static class CuadroCargasSecEngine
{
    /// <summary>
    /// Estimates the circuit power in watts from its declared value, its artifacts or its type.
    /// </summary>
    public static decimal EstimateCircuitPowerW(CircuitoSCRow c)
    {
        if (c == null) return 0m;

        // Use selected analytical value if defined
        if (c.PotenciaW > 0m) return c.PotenciaW;

        // Neither active nor equipped reserve
        if (!c.EsActivo && !c.EsReservaEquipada) return 0m;

        // An equipped reserve with no declared PotenciaW always counts as 500 W, even when it is
        // also active or has artifacts.
        if (c.EsReservaEquipada) return 500m; // Assigned Minimum Reserve

        decimal totalW = 0m;
        // asignado records whether any countable item was seen. Artifacts that all resolve to 0 W,
        // such as only "INT 9/" switches, set it but leave totalW at 0, so the type default below
        // is used.
        bool asignado = false;

        if (c.Artefactos != null && c.Artefactos.Count > 0)
        {
            foreach (var a in c.Artefactos)
            {
                // Zero or negative quantities are skipped and do not mark the circuit as assigned.
                if (a.Cantidad <= 0m) continue;
                asignado = true;
                decimal potUnit = ParseArtifactWattage(a.Nombre, a.Categoria);
                totalW += potUnit * a.Cantidad;
            }
        }

        // Add path features
        if (c.SensoresMovimiento > 0m)
        {
            // The per-unit values match the keyword fallbacks in ParseArtifactWattage. For
            // example, 5 m of LED strip adds 5 × 14.4 = 72 W.
            totalW += c.SensoresMovimiento * 10m;
            asignado = true;
        }
        if (c.Senaleticas > 0m)
        {
            totalW += c.Senaleticas * 15m;
            asignado = true;
        }
        if (c.CintaLedMts > 0m)
        {
            totalW += c.CintaLedMts * 14.4m;
            asignado = true;
        }

        if (asignado && totalW > 0m)
        {
            return Math.Round(totalW, 1);
        }

        // Fallback: If Cuadro Carga applied a default type but no countable items
        string t = (c.Tipo ?? "").Trim().ToUpperInvariant();
        // An empty or unrecognised Tipo gets 1000 W, the same as "A".
        switch (t)
        {
            case "A": return 1000m;
            case "E": return 1500m;
            case "CL": return 2200m;
            case "C": return 1500m;
            case "F": return 3000m;
            default: return 1000m;
        }
    }

    /// <summary>
    /// Captures a number with an optional '.' or ',' decimal part, followed by optional spaces and
    /// a W at a word boundary, ignoring case. "(150W)" yields 150 and "7,5 w" yields "7,5".
    /// </summary>
    private static readonly Regex WattageRegex = new Regex(@"(\d+(?:[.,]\d+)?)\s*W\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static decimal ParseArtifactWattage(string name, string category)
    {
        if (string.IsNullOrWhiteSpace(name)) return 100m;

        // 1. Search inline numbers e.g. "EH Front Sin Tapa (150W)"
        var matchW = WattageRegex.Match(name);
        // The comma is turned into a dot and parsed with the invariant culture. A match that
        // parses to zero falls through to the name rules.
        if (matchW.Success && decimal.TryParse(matchW.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal valRegex) && valRegex > 0m)
        {
            return valRegex;
        }

        // The order of steps decides overlaps: a wattage written in the name beats the prefixes,
        // prefixes beat keywords, and keywords beat the category.
        string upname = name.Trim().ToUpperInvariant();
        
        // 2. Direct Mapped catalog sockets
        if (upname.StartsWith("ENCH S10")) return 150m;
        if (upname.StartsWith("ENCH D10")) return 300m;
        if (upname.StartsWith("ENCH T10")) return 450m;
        if (upname.StartsWith("ENCH S16")) return 250m;
        if (upname.StartsWith("ENCH D16")) return 500m;
        if (upname.StartsWith("ENCH T16")) return 750m;
        if (upname.StartsWith("ENCH MONO")) return 1500m;
        if (upname.StartsWith("ENCH TRIFA")) return 3000m;
        if (upname.StartsWith("INT 9/")) return 0m; // Interruptor estructural

        // 3. Discernment by specific literal keywords
        if (upname.Contains("DOWNLIGHT") || upname.Contains("LUMINARIA") || upname.Contains("FOCO")) return 50m;
        // Checked after the lighting words, so a name such as "FOCO SENSOR" resolves to 50 W, not
        // 10 W.
        if (upname.Contains("SENSOR")) return 10m;
        if (upname.Contains("SEÑAL") || upname.Contains("SENAL")) return 15m;
        if (upname.Contains("CINTA")) return 14.4m;

        // 4. Fallback on catalog category string
        string upcat = (category ?? "").Trim().ToUpperInvariant();
        // The category is consulted only when the name matched nothing. Anything still unknown
        // gets 100 W, the same as a blank name.
        if (upcat.Contains("ENCHUFE")) return 150m;
        if (upcat.Contains("LUMINARIA")) return 50m;
        if (upcat.Contains("INTERRUPTOR")) return 0m;

        return 100m;
    }

    /// <summary>
    /// Priority is three-phase system first, then a valid manual FaseRst, then a rotation on the
    /// caller's index. Index 4 gives 4 % 3 = 1, which is "S".
    /// </summary>
    public static string ResolveCircuitPhase(CircuitoSCRow c, int monoSequenceIndex)
    {
        if (c == null) return "R";
        // Trifasicos -> Trifasica balanceada
        if (string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase)) return "R-S-T";

        // If user manually selected phase in combo
        if (!string.IsNullOrWhiteSpace(c.FaseRst))
        {
            string f = c.FaseRst.Trim().ToUpperInvariant();
            // A single-phase circuit may keep a manual "R-S-T". Any other value falls through to
            // the rotation.
            if (f == "R" || f == "S" || f == "T" || f == "R-S-T") return f;
        }

        // Automatic Fallback
        return (monoSequenceIndex % 3) switch
        {
            0 => "R",
            1 => "S",
            _ => "T"
        };
    }

    /// <summary>
    /// Returns the smallest rating whose ceiling covers the current. A single-phase circuit at 18 A
    /// gets "1x20A Curva C". Three-phase circuits are capped at 63 A and single-phase ones at 40 A.
    /// </summary>
    public static string ResolveDisyuntor(CircuitoSCRow c, decimal corrienteA)
    {
        if (c == null) return "1x16A Curva C";
        bool trifasico = string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase);

        if (trifasico)
        {
            if (corrienteA <= 16m) return "3x16A Curva C";
            if (corrienteA <= 20m) return "3x20A Curva C";
            if (corrienteA <= 25m) return "3x25A Curva C";
            if (corrienteA <= 32m) return "3x32A Curva C";
            if (corrienteA <= 40m) return "3x40A Curva C";
            if (corrienteA <= 50m) return "3x50A Curva C";
            return "3x63A Curva C";
        }

        // A null Tipo counts as "A" here. Only type A gets the 10 A step, up to 8 A; other types
        // start at 16 A.
        string t = (c.Tipo ?? "A").Trim().ToUpperInvariant();
        if (t == "A" && corrienteA <= 8m) return "1x10A Curva C";
        if (corrienteA <= 16m) return "1x16A Curva C";
        if (corrienteA <= 20m) return "1x20A Curva C";
        if (corrienteA <= 25m) return "1x25A Curva C";
        if (corrienteA <= 32m) return "1x32A Curva C";
        return "1x40A Curva C";
    }

    public static string ResolveDiferencial(CircuitoSCRow c)
    {
        if (c == null) return "2x25A 30mA";
        return string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase)
            ? "4x25A 30mA"
            : "2x25A 30mA";
    }

    public static TableroSecSummary CalculateTableroSummary(CuadroCargaSCRow board)
    {
        if (board == null) throw new ArgumentNullException(nameof(board));

        var lineSummaries = new List<CircuitoSecSummary>();

        decimal pR = 0m, pS = 0m, pT = 0m;
        int monoSequenceIndex = 0;

        // Circuits are walked in Numero order, so the phase rotation is the same on every run for
        // the same board.
        foreach (var c in board.Circuitos.OrderBy(x => x.Numero))
        {
            decimal pW = EstimateCircuitPowerW(c);
            // kW is rounded to three decimals before being added to the phase totals.
            decimal pKw = Math.Round(pW / 1000m, 3);

            string fase = ResolveCircuitPhase(c, monoSequenceIndex);

            if (string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase))
            {
                // Tri is balanced
                pR += pKw / 3m;
                pS += pKw / 3m;
                pT += pKw / 3m;
            }
            else
            {
                // The index moves on for every non-three-phase circuit, including those with a
                // manual phase. The first single-phase circuit therefore gets index 0, which is
                // "R".
                monoSequenceIndex++;
                if (fase == "R") pR += pKw;
                else if (fase == "S") pS += pKw;
                else if (fase == "T") pT += pKw;
                else { pR += pKw / 3m; pS += pKw / 3m; pT += pKw / 3m; }
            }

            // Three-phase current is P / (380 × 1.73205 × 0.93) and single-phase current is P /
            // (220 × 0.93). A 2200 W single-phase circuit gives 2200 / 204.6 ≈ 10.8 A, which maps
            // to "1x16A Curva C".
            decimal iNominal = string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase) 
                ? (pW > 0m ? Math.Round(pW / (380m * 1.73205m * 0.93m), 1) : 0m)
                : (pW > 0m ? Math.Round(pW / (220m * 0.93m), 1) : 0m);

            string disy = ResolveDisyuntor(c, iNominal);
            string diff = ResolveDiferencial(c);
            string ldt = $"{c.NumConductores:0}x{c.SeccionDerivacion} {c.ConductorDerivacion}";
            string cb = c.EsPorBandeja ? $"Bandeja {c.TipoBandeja} {c.AnchoBandeja}mm" : $"Tubería {c.TipoTuberia} {c.SeccionTuberia}";

            lineSummaries.Add(new CircuitoSecSummary(
                Numero: c.Numero,
                Descripcion: c.Descripcion,
                Tipo: c.Tipo,
                Sistema: c.Sistema,
                Fase: fase,
                PotenciaW: pW,
                PotenciaKw: pKw,
                CorrienteA: iNominal,
                Disyuntor: disy,
                Diferencial: diff,
                Conductor: ldt,
                Canalizacion: cb
            ));
        }

        // Global tablero computations
        decimal totalKw = Math.Round(pR + pS + pT, 2);
        // The first 3 kW count in full and the rest at 70%. For 10 kW this gives 3 + 7 × 0.7 = 7.9
        // kW and pf = 0.79. An empty board gets a ratio of 1.0.
        decimal demandFactor = totalKw <= 3.0m ? totalKw : Math.Round(3.0m + (totalKw - 3.0m) * 0.70m, 2);
        decimal pf = totalKw > 0m ? Math.Round(demandFactor / totalKw, 2) : 1.0m;

        // Each phase current uses the single-phase formula on that phase's kW.
        decimal iR = Math.Round(pR * 1000m / (220m * 0.93m), 1);
        decimal iS = Math.Round(pS * 1000m / (220m * 0.93m), 1);
        decimal iT = Math.Round(pT * 1000m / (220m * 0.93m), 1);
        decimal iMaxPhase = Math.Max(iR, Math.Max(iS, iT));

        // Demand current is the worst phase current scaled by the demand ratio. For example, 20 A
        // × 0.79 = 15.8 A.
        decimal generalNominalA = Math.Round(iMaxPhase * pf, 1);

        // Imbalance calculation
        decimal avg = (pR + pS + pT) / 3m;
        decimal imbPct = 0m;
        if (avg > 0m)
        {
            // Imbalance is reported only when more than one circuit is active or an equipped
            // reserve. Example: pR = 3, pS = 1.5, pT = 1.5 gives an average of 2, a maximum
            // deviation of 1, and so 50%.
            var activeCount = board.Circuitos.Count(x => x.EsActivo || x.EsReservaEquipada);
            if (activeCount > 1)
            {
                decimal maxDev = Math.Max(Math.Abs(pR - avg), Math.Max(Math.Abs(pS - avg), Math.Abs(pT - avg)));
                imbPct = Math.Round((maxDev / avg) * 100m, 1);
            }
        }

        // ConformeSec is true only when the imbalance is 10% or less.
        bool isBalanced = imbPct <= 10.0m;
        // Any load on phase T, including single-phase circuits rotated onto T, makes the board
        // three-phase for the main protection and feeder choices.
        bool isTrifasico = pT > 0m || board.Circuitos.Any(x => string.Equals(x.Sistema, "T", StringComparison.OrdinalIgnoreCase));

        var (mainDisy, mainDiff) = SelectMainProtections(generalNominalA, isTrifasico);
        var (alimCond, alimCanal) = SelectFeederAndDuct(generalNominalA, isTrifasico);

        return new TableroSecSummary(
            TableroId: board.Id,
            TableroNombre: board.Nombre,
            Descripcion: board.Descripcion,
            TotalCircuitos: board.Circuitos.Count,
            CircuitosActivos: board.Circuitos.Count(x => x.EsActivo),
            CircuitosReserva: board.Circuitos.Count(x => x.EsReservaEquipada),
            PotenciaTotalInstaladaKw: totalKw,
            FactorSimultaneidad: pf,
            PotenciaTotalDemandaKw: demandFactor,
            PotenciaFaseRKw: Math.Round(pR, 2),
            PotenciaFaseSKw: Math.Round(pS, 2),
            PotenciaFaseTKw: Math.Round(pT, 2),
            CorrienteFaseRA: iR,
            CorrienteFaseSA: iS,
            CorrienteFaseTA: iT,
            CorrienteMaximaA: iMaxPhase,
            CorrienteDemandaA: generalNominalA,
            PorcentajeDesbalance: imbPct,
            ConformeSec: isBalanced,
            DisyuntorGeneralSugerido: mainDisy,
            DiferencialGeneralSugerido: mainDiff,
            AlimentadorSugerido: alimCond,
            DuctoAlimentadorSugerido: alimCanal,
            Circuitos: lineSummaries
        );
    }

    /// <summary>
    /// Only active or equipped-reserve circuits are considered, and all others keep their FaseRst.
    /// Three-phase circuits get "R-S-T", and their watts form an even baseline on all three phases.
    /// </summary>
    public static void AutoBalancearFases(CuadroCargaSCRow board)
    {
        if (board == null) throw new ArgumentNullException(nameof(board));

        var monoCircuits = board.Circuitos
            .Where(c => !string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase) && (c.EsActivo || c.EsReservaEquipada))
            .ToList();

        // With no eligible single-phase circuit, the method returns before three-phase circuits
        // are touched.
        if (monoCircuits.Count == 0) return;

        decimal pR = 0m, pS = 0m, pT = 0m;

        // We fix any trifasic ones
        foreach (var t in board.Circuitos.Where(c => string.Equals(c.Sistema, "T", StringComparison.OrdinalIgnoreCase) && (c.EsActivo || c.EsReservaEquipada)))
        {
            decimal pTri = EstimateCircuitPowerW(t);
            pR += pTri / 3m; pS += pTri / 3m; pT += pTri / 3m;
            t.FaseRst = "R-S-T";
        }

        // Sort descending by power threshold
        var sorted = monoCircuits
            .Select(c => new { Circuit = c, Power = EstimateCircuitPowerW(c) })
            .OrderByDescending(x => x.Power)
            .ToList();

        // Greedy pass: the largest loads go first onto the currently lightest phase, with ties
        // going to R, then S. Loads of 2000, 1500, 1000 and 1000 W give R=2000, S=1500, T=1000,
        // and the last one lands on T, making T=2000.
        foreach (var item in sorted)
        {
            if (pR <= pS && pR <= pT) { item.Circuit.FaseRst = "R"; pR += item.Power; }
            else if (pS <= pR && pS <= pT) { item.Circuit.FaseRst = "S"; pS += item.Power; }
            else { item.Circuit.FaseRst = "T"; pT += item.Power; }
        }

        // Refinement loop
        decimal target = (pR + pS + pT) / 3m;
        // target is the mean load per phase. Refinement needs a non-zero load and at least two
        // circuits.
        if (target > 0m && sorted.Count > 1)
        {
            bool changed = true;
            // Each pass applies at most one move or one swap, and the cap of 50 passes bounds the
            // loop.
            int maxIter = 50;
            while (changed && maxIter-- > 0)
            {
                changed = false;
                decimal currentMaxDev = Math.Max(Math.Abs(pR - target), Math.Max(Math.Abs(pS - target), Math.Abs(pT - target)));

                foreach (var item in sorted)
                {
                    string currentPhase = item.Circuit.FaseRst ?? "R";
                    string[] otherPhases = currentPhase switch { "R" => new[] { "S", "T" }, "S" => new[] { "R", "T" }, _ => new[] { "R", "S" } };

                    foreach (var target_ph in otherPhases)
                    {
                        // Recomputes the three phase loads as if this circuit moved from
                        // currentPhase to target_ph.
                        decimal newPR = pR + (target_ph == "R" ? item.Power : currentPhase == "R" ? -item.Power : 0m);
                        decimal newPS = pS + (target_ph == "S" ? item.Power : currentPhase == "S" ? -item.Power : 0m);
                        decimal newPT = pT + (target_ph == "T" ? item.Power : currentPhase == "T" ? -item.Power : 0m);

                        decimal newMaxDev = Math.Max(Math.Abs(newPR - target), Math.Max(Math.Abs(newPS - target), Math.Abs(newPT - target)));

                        // A change is kept only if the worst deviation drops by more than 0.001 W,
                        // which stops endless flips between equal layouts.
                        if (newMaxDev < currentMaxDev - 0.001m)
                        {
                            item.Circuit.FaseRst = target_ph;
                            pR = newPR; pS = newPS; pT = newPT;
                            currentMaxDev = newMaxDev;
                            changed = true;
                            break;
                        }
                    }
                    if (changed) break;
                }

                // Swaps are tried only when no single move helps. Swapping a 2000 W circuit on R
                // with a 1500 W circuit on S moves delta = 500 W from R to S.
                if (!changed)
                {
                    // Try swapping two circuits
                    for (int i = 0; i < sorted.Count && !changed; i++)
                    {
                        for (int j = i + 1; j < sorted.Count && !changed; j++)
                        {
                            var s1 = sorted[i]; var s2 = sorted[j];
                            if (s1.Circuit.FaseRst == s2.Circuit.FaseRst) continue;

                            string p1 = s1.Circuit.FaseRst; string p2 = s2.Circuit.FaseRst;
                            decimal delta = s1.Power - s2.Power;

                            decimal nR = pR + (p1 == "R" ? -delta : p2 == "R" ? delta : 0m);
                            decimal nS = pS + (p1 == "S" ? -delta : p2 == "S" ? delta : 0m);
                            decimal nT = pT + (p1 == "T" ? -delta : p2 == "T" ? delta : 0m);

                            decimal nMaxDev = Math.Max(Math.Abs(nR - target), Math.Max(Math.Abs(nS - target), Math.Abs(nT - target)));
                            if (nMaxDev < currentMaxDev - 0.001m)
                            {
                                s1.Circuit.FaseRst = p2; s2.Circuit.FaseRst = p1;
                                pR = nR; pS = nS; pT = nT;
                                currentMaxDev = nMaxDev;
                                changed = true;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The target is 115% of the demand current, with a 16 A floor. The smallest standard frame at
    /// or above the target is chosen, so 15.8 A gives 18.17 A, which selects 20 A.
    /// </summary>
    private static (string mainDisy, string mainDiff) SelectMainProtections(decimal corrienteA, bool isTrifasico)
    {
        decimal targetA = Math.Max(corrienteA * 1.15m, 16m);
        int[] standardFrames = { 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315 };

        int selectedFrame = standardFrames.FirstOrDefault(f => f >= targetA);
        // FirstOrDefault yields 0 when every frame is below the target, so the largest frame is
        // used.
        if (selectedFrame == 0) selectedFrame = 315;

        if (isTrifasico)
        {
            // The differential rating steps 25, 40 or 63 A from the frame. Three-phase boards get
            // a 4-pole 300 mA device and single-phase boards a 2-pole 30 mA one.
            int cr = selectedFrame <= 25 ? 25 : (selectedFrame <= 40 ? 40 : 63);
            return ($"3x{selectedFrame}A Curva C", $"4x{cr}A 300mA");
        }

        int difAmp = selectedFrame <= 25 ? 25 : (selectedFrame <= 40 ? 40 : 63);
        return ($"1x{selectedFrame}A Curva C", $"2x{difAmp}A 30mA");
    }

    private static (string cond, string dueto) SelectFeederAndDuct(decimal corrienteA, bool isTrifasico)
    {
        // Current is floored at 10 A, and the first row whose ceiling covers it wins. For example,
        // 15.8 A gives 2.5 mm² in 20 mm EMT. Above 240 A the 185 mm² row is used.
        decimal c = Math.Max(corrienteA, 10m);

        if (c <= 16m) return (isTrifasico ? "3x2.5 + 1x2.5 + 1x2.5 mm² RZ1-K" : "2x2.5 + 1x2.5 mm² EVA", "Tubería EMT 20mm");
        if (c <= 22m) return (isTrifasico ? "3x4.0 + 1x4.0 + 1x4.0 mm² RZ1-K" : "2x4.0 + 1x4.0 mm² EVA", "Tubería EMT 20mm");
        if (c <= 29m) return (isTrifasico ? "3x6.0 + 1x6.0 + 1x6.0 mm² RZ1-K" : "2x6.0 + 1x6.0 mm² EVA", "Tubería EMT 25mm");
        if (c <= 40m) return (isTrifasico ? "3x10 + 1x10 + 1x10 mm² RZ1-K" : "2x10 + 1x10 mm² EVA", "Tubería EMT 25mm");
        if (c <= 54m) return (isTrifasico ? "3x16 + 1x16 + 1x16 mm² RZ1-K" : "2x16 + 1x16 mm² EVA", "Tubería EMT 32mm");
        if (c <= 71m) return (isTrifasico ? "3x25 + 1x25 + 1x16 mm² RZ1-K" : "2x25 + 1x16 mm² EVA", "Tubería EMT 40mm");
        if (c <= 89m) return (isTrifasico ? "3x35 + 1x35 + 1x16 mm² RZ1-K" : "2x35 + 1x16 mm² EVA", "Tubería EMT 40mm");
        if (c <= 110m) return (isTrifasico ? "3x50 + 1x50 + 1x25 mm² RZ1-K" : "2x50 + 1x25 mm² EVA", "Tubería EMT 50mm");
        if (c <= 140m) return (isTrifasico ? "3x70 + 1x70 + 1x35 mm² RZ1-K" : "2x70 + 1x35 mm² EVA", "Tubería EMT 50mm");
        if (c <= 175m) return (isTrifasico ? "3x95 + 1x95 + 1x50 mm² RZ1-K" : "2x95 + 1x50 mm² EVA", "Tubería EMT 63mm");
        if (c <= 205m) return (isTrifasico ? "3x120 + 1x120 + 1x70 mm² RZ1-K" : "2x120 + 1x70 mm² EVA", "Tubería EMT 63mm");
        if (c <= 240m) return (isTrifasico ? "3x150 + 1x150 + 1x70 mm² RZ1-K" : "2x150 + 1x70 mm² EVA", "Tubería EMT 75mm");

        return (isTrifasico ? "3x185 + 1x185 + 1x95 mm² RZ1-K" : "2x185 + 1x95 mm² EVA", "Tubería EMT 90mm");
    }
}
