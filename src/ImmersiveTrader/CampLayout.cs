using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader;

/// <summary>
/// Where things go when a camp is generated. Blueprints say what to build; this says
/// where — the trader's spot is computed from where the door ended up, so it never has
/// to be measured by hand.
/// </summary>
internal static class CampLayout
{
    /// <summary>Whether a prefab is a door or a gate.</summary>
    private static bool IsDoor(string prefab) =>
        prefab.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0
        || prefab.IndexOf("gate", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Where someone comes in, and which way is out.</summary>
    /// <param name="Position">Relative to the blueprint's origin.</param>
    /// <param name="Outward">Pointing away from the blueprint's origin.</param>
    internal sealed record Entrance(Vector3 Position, Vector3 Outward);

    /// <summary>The configured entrance if the building has one; otherwise a door or gate
    /// near ground level (then stairs, then any door at all), preferring the one with the
    /// most roof and floor just above it. Null when nothing qualifies.</summary>
    internal static Entrance? FindEntrance(CampBlueprintConfig.Building building, BlueprintLibrary.Blueprint blueprint)
    {
        // A configured entrance wins outright. Its 2D value maps x to world x and y to world z,
        // and is made relative to the blueprint origin with height 0.
        if (building.Entrance is not null)
        {
            Vector3 given = new(
                building.Entrance.Value.x - blueprint.Origin.x,
                0f,
                building.Entrance.Value.y - blueprint.Origin.z);
            // The out-direction is the configured one, or else the line from the origin through
            // the entrance. Within 0.1 m of the origin (squared length 0.01) that line is
            // unreliable, so +Z is used.
            Vector3 forward = building.EntranceOut is not null
                ? new Vector3(building.EntranceOut.Value.x, 0f, building.EntranceOut.Value.y).normalized
                : given.sqrMagnitude > 0.01f ? given.normalized : Vector3.forward;
            return new Entrance(given, forward);
        }

        // Doors (not hanging ones) and gates near the blueprint's ground level.
        float ground = blueprint.Origin.y;
        // Ground level is a band from 1 m below to 3 m above the origin's height, so doors on
        // upper storeys are left for the last fallback.
        bool atGround(BlueprintLibrary.Piece p) => p.Position.y - ground < 3f && p.Position.y - ground > -1f;
        List<BlueprintLibrary.Piece> doors = blueprint.Pieces
            .Where(p => (p.Prefab.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && p.Prefab.IndexOf("hanging", System.StringComparison.OrdinalIgnoreCase) < 0
                        || p.Prefab.IndexOf("gate", System.StringComparison.OrdinalIgnoreCase) >= 0) && atGround(p)).ToList();
        // No door at ground level: stairs there are where people come in.
        if (doors.Count == 0)
        {
            doors = blueprint.Pieces.Where(p => p.Prefab.IndexOf("stair", System.StringComparison.OrdinalIgnoreCase) >= 0 && atGround(p)).ToList();
        }
        if (doors.Count == 0)
        {
            // Any door, whatever height it is at.
            doors = blueprint.Pieces
                .Where(p => p.Prefab.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0
                            && p.Prefab.IndexOf("hanging", System.StringComparison.OrdinalIgnoreCase) < 0)
                .ToList();
        }
        if (doors.Count == 0) { return null; }
        // More roof or floor cover within a 3 m radius, 1.2 to 6 m above, ranks an opening first.
        // A covered door is taken to lead inside.
        BlueprintLibrary.Piece door = doors
            // The opening with the most roof and floor pieces just above it.
            .OrderByDescending(d => blueprint.Pieces.Count(p =>
                (p.Prefab.IndexOf("roof", System.StringComparison.OrdinalIgnoreCase) >= 0
                 || p.Prefab.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) >= 0)
                && p.Position.y > d.Position.y + 1.2f && p.Position.y < d.Position.y + 6f
                && new Vector2(p.Position.x - d.Position.x, p.Position.z - d.Position.z).magnitude < 3f))
            // Tie-break: the one furthest out from the origin, lower ones first.
            .ThenByDescending(p => (CampLayout.Flat(p.Position - blueprint.Origin).magnitude - (p.Position.y - ground) * 0.5f))
            .First();
        Vector3 local = door.Position - blueprint.Origin;
        // A stair entrance stands 1 m above the stair piece; a door entrance stands 1 m below the
        // door's own position.
        float height = door.Prefab.IndexOf("stair", System.StringComparison.OrdinalIgnoreCase) >= 0
            ? local.y + 1f
            : local.y - 1f;
        return new Entrance(new Vector3(local.x, height, local.z), Facing(door, CampLayout.Flat(local)));
    }

    /// <summary>The door's out-direction: of its forward and right axes, the first that
    /// lines up with the given direction, signed to point along it.</summary>
    private static Vector3 Facing(BlueprintLibrary.Piece door, Vector3 towards)
    {
        // A direction shorter than 0.1 m cannot be normalised reliably, so +Z stands in.
        Vector3 toward = towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward;
        foreach (Vector3 raw in new[] { door.Rotation * Vector3.forward, door.Rotation * Vector3.right })
        {
            Vector3 n = Flat(raw);
            if (n.sqrMagnitude < 0.01f) { continue; }
            n.Normalize();
            float d = Vector3.Dot(n, toward);
            // A dot above 0.6 means within about 53° of the wanted direction. Both axes can pass
            // at once, and forward is tried first, so it wins then.
            if (Mathf.Abs(d) > 0.6f) { return n * Mathf.Sign(d); }
        }
        // Neither axis lines up: the direction itself.
        return toward;
    }

    /// <summary>A point to stand at, some depth inside the entrance: a floor piece at the
    /// entrance's storey that is clear of what's built there and close to the wanted
    /// point, or the wanted point itself when no floor qualifies.</summary>
    private static Vector3 InsideSpot(BlueprintLibrary.Blueprint blueprint, Entrance entrance, float depth, IReadOnlyCollection<string>? skipped = null)
    {
        // Start from the flattened entrance and step depth metres back inward, against Outward.
        Vector3 wanted = Flat(entrance.Position) - entrance.Outward * depth;
        float storey = entrance.Position.y;
        // What's built at this storey, floors and coverings aside.
        List<Vector3> obstacles = blueprint.Pieces
            .Where(p => p.Prefab.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) < 0
                        && p.Prefab.IndexOf("rug", System.StringComparison.OrdinalIgnoreCase) < 0
                        && p.Prefab.IndexOf("carpet", System.StringComparison.OrdinalIgnoreCase) < 0
                        && !(BlueprintLibrary.SkippedByDefault(p.Prefab) || (skipped is not null && skipped.Contains(p.Prefab, System.StringComparer.OrdinalIgnoreCase))))
            .Select(p => p.Position - blueprint.Origin).Where(p => p.y > storey - 0.2f && p.y < storey + 2f).Select(Flat).ToList();
        // Clearance is capped at 3 m. With no obstacles every floor scores the full 3 m, so only
        // distance to the wanted point decides.
        float Clearance(Vector3 at) => obstacles.Count == 0 ? 3f : Mathf.Min(3f, obstacles.Min(o => (o - at).magnitude));
        // Floors between 0.8 m below and 1.4 m above the storey count. The score is clearance × 3
        // minus distance, so a floor 3 m clear but 4 m off (5) ties one 2 m clear and 1 m off (5).
        Vector3? floor = blueprint.Pieces
            .Where(p => p.Prefab.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(p => p.Position - blueprint.Origin).Where(p => p.y > storey - 0.8f && p.y < storey + 1.4f).Select(Flat)
            // At least about the wanted depth in from the entrance.
            .Where(p => Vector3.Dot(p - Flat(entrance.Position), -entrance.Outward) >= depth - 1f)
            .OrderByDescending(p => Clearance(p) * 3f - (p - wanted).magnitude).Cast<Vector3?>().FirstOrDefault();
        // The fallback point is flat, so its height is 0 rather than the storey's.
        return floor ?? wanted;
    }

    /// <summary>Where a board (etc.) actually fits: the wanted spot, or a spot up to two
    /// metres from it with fewer built pieces in the area in front of it.</summary>
    private static Vector3 ClearBoardSpot(
        BlueprintLibrary.Blueprint blueprint,
        CampBlueprintConfig.Building building,
        Vector3 wanted,
        Vector3 facing)
    {
        IReadOnlyCollection<string> skipped = CampBlueprintConfig.SkipFor(building.TraderId);
        List<Vector3> obstacles = blueprint.Pieces
            .Where(p => !(BlueprintLibrary.SkippedByDefault(p.Prefab)
                || (skipped is not null && skipped.Contains(p.Prefab, System.StringComparer.OrdinalIgnoreCase))
                || p.Prefab.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) >= 0
                || p.Prefab.IndexOf("rug", System.StringComparison.OrdinalIgnoreCase) >= 0
                || p.Prefab.IndexOf("carpet", System.StringComparison.OrdinalIgnoreCase) >= 0
                || p.Prefab.IndexOf("Pickable", System.StringComparison.OrdinalIgnoreCase) >= 0
                || p.Prefab.IndexOf("vines", System.StringComparison.OrdinalIgnoreCase) >= 0))
            .Select(p => p.Position - blueprint.Origin)
            .Where(p => p.y > -0.5f && p.y < 3f)
            .Select(Flat).ToList();
        // With nothing built in the 0.5 m below to 3 m above band, any spot fits.
        if (obstacles.Count == 0) { return wanted; }

        // Pieces beside and ahead of a spot, in the board's own frame.
        Vector3 forward = Flat(facing).normalized;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        // The counted area is a box in the board's frame: 2.9 m to either side, from 1.3 m behind
        // to 3.1 m ahead.
        int at(Vector3 p) => obstacles.Count(o =>
        {
            Vector3 d = o - p;
            float r = Vector3.Dot(d, right), f = Vector3.Dot(d, forward);
            return Mathf.Abs(r) < 2.9f && f > -1.3f && f < 3.1f;
        });
        Vector3 best = wanted;
        int bestTight = at(wanted);
        float bestDrift = 0f;
        // A spot with nothing in its box is kept as is.
        if (bestTight == 0) { return wanted; }
        // The grid offsets are in whole metres. The 2.01 limit keeps the 13 points within 2 m and
        // drops corners like (1, 2) at 2.24 m. The extra 0.01 keeps (2, 0) in despite rounding.
        foreach (float dF in new[] { 0f, -1f, 1f, -2f, 2f })
        foreach (float dR in new[] { 0f, -1f, 1f, -2f, 2f })
        {
            Vector3 spot = wanted + forward * dF + right * dR;
            float drift = new Vector2(dF, dR).magnitude;
            if (drift > 2.01f) { continue; }
            int tight = at(spot);
            // Fewest pieces wins. On a tie the spot nearer the wanted one wins, so the wanted spot
            // itself is kept unless something beats it.
            if (tight < bestTight || (tight == bestTight && drift < bestDrift))
            {
                best = spot;
                bestTight = tight;
                bestDrift = drift;
            }
        }
        return best;
    }

    /// <summary>
    /// Vines on every other outer wall piece (stone walls aside) near ground level,
    /// just outside the wall's face.
    /// </summary>
    internal static BlueprintLibrary.Blueprint WithGreenery(
        CampBlueprintConfig.Building building,
        BlueprintLibrary.Blueprint blueprint)
    {
        List<BlueprintLibrary.Piece> overlays = new();
        float halfX = blueprint.Size.x * 0.5f, halfZ = blueprint.Size.z * 0.5f;
        Vector3 centroid = Vector3.zero;
        int wallIndex = 0;
        foreach (BlueprintLibrary.Piece piece in blueprint.Pieces)
        {
            if (piece.Prefab.IndexOf("wall", System.StringComparison.OrdinalIgnoreCase) < 0
                || piece.Prefab.IndexOf("stone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }
            Vector3 local = piece.Position - blueprint.Origin;
            // Only walls from 0.5 m below to 2.5 m above the origin get vines.
            if (local.y < -0.5f || local.y > 2.5f) { continue; }
            Vector3 outward = Flat(local);
            // Reach is the distance out, as a fraction of the half-size on the larger axis. A
            // floor of 0.1 m avoids dividing by zero on a flat blueprint.
            float reach = Mathf.Max(Mathf.Abs(outward.x) / Mathf.Max(halfX, 0.1f),
                                    Mathf.Abs(outward.z) / Mathf.Max(halfZ, 0.1f));
            // Below 0.75 of the half-size the wall is taken as inner, not outer.
            if (reach < 0.75f) { continue; }
            // The counter only advances for outer walls, so alternate outer walls are skipped, not
            // alternate pieces.
            if (wallIndex++ % 2 == 1) { continue; }
            // The wall's face that points away from the centre.
            Vector3 wall = piece.Rotation * Vector3.forward;
            // The centroid is the origin, so the wall's forward is flipped whenever it points back
            // toward the origin.
            if (Vector3.Dot(wall, outward - centroid) < 0f) { wall = -wall; }
            Quaternion rotation = Quaternion.LookRotation(wall);
            // The vines sit 0.12 m in front of the wall's face, outside it.
            overlays.Add(new BlueprintLibrary.Piece("vines", rotation,
                piece.Position + wall * 0.12f, Vector3.one));
        }
        return BlueprintLibrary.WithPieces(blueprint, "@greenery", overlays);
    }

    /// <summary>A ring of fence pieces three metres out from the blueprint's bounds,
    /// with a gap where the entrance looks out. The prefab is one or more names joined
    /// by '+', each with an optional "@lift".</summary>
    internal static BlueprintLibrary.Blueprint WithFence(
        CampBlueprintConfig.Building building,
        BlueprintLibrary.Blueprint blueprint,
        string prefab)
    {
        var parts = prefab.Split('+').Select(s => {
            var pair = s.Split('@');
            float lift = pair.Length > 1 && float.TryParse(pair[1].Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f;
            return (Name: pair[0].Trim(), Lift: lift);
        }).Where(p => p.Name.Length > 0).ToList();

        // The fence is left open where the entrance's out-direction meets it.
        Entrance? entrance = FindEntrance(building, blueprint);
        // The ring runs 3 m beyond the blueprint's half-size on each axis.
        float halfX = blueprint.Size.x * 0.5f + 3f, halfZ = blueprint.Size.z * 0.5f + 3f;
        Vector3? gap = null;
        if (entrance is not null)
        {
            // The distance along Outward to the ring's x side, and below to its z side. Near-zero
            // components count as never crossing. Example: half-size 8 with the entrance at x 2
            // facing +X gives 6.
            float tx = Mathf.Abs(entrance.Outward.x) > 0.01f ? (Mathf.Sign(entrance.Outward.x) * halfX - entrance.Position.x) / entrance.Outward.x : float.MaxValue;
            float tz = Mathf.Abs(entrance.Outward.z) > 0.01f ? (Mathf.Sign(entrance.Outward.z) * halfZ - entrance.Position.z) / entrance.Outward.z : float.MaxValue;
            // The nearer crossing is where the ray leaves the ring, and that point is the gap.
            gap = Flat(entrance.Position) + entrance.Outward * Mathf.Min(tx, tz);
        }

        List<BlueprintLibrary.Piece> pieces = new();
        void Side(Vector3 from, Vector3 to, float yaw)
        {
            // Pieces are about 2 m apart, with at least one per side. A 16 m side gets 8, at the
            // midpoints 1, 3 … 15 m along.
            int count = Mathf.Max(1, Mathf.RoundToInt((to - from).magnitude / 2f));
            for (int i = 0; i < count; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, (i + 0.5f) / count);
                // Any slot within 2.5 m of the gap is left out, which opens about a 5 m passage.
                if (gap is not null && (p - gap.Value).magnitude < 2.5f) { continue; }
                foreach (var part in parts)
                {
                    pieces.Add(new BlueprintLibrary.Piece(part.Name, Quaternion.Euler(0f, yaw, 0f),
                        new Vector3(p.x, part.Lift, p.z) + blueprint.Origin, Vector3.one));
                }
            }
        }
        // The two sides along X use yaw 0 and the two along Z use yaw 90. Corners are not doubled,
        // because slots sit at segment midpoints.
        Side(new Vector3(-halfX, 0f, -halfZ), new Vector3(halfX, 0f, -halfZ), 0f);
        Side(new Vector3(-halfX, 0f, halfZ), new Vector3(halfX, 0f, halfZ), 0f);
        Side(new Vector3(-halfX, 0f, -halfZ), new Vector3(-halfX, 0f, halfZ), 90f);
        Side(new Vector3(halfX, 0f, -halfZ), new Vector3(halfX, 0f, halfZ), 90f);
        // The fence prefab string is part of the name, so differing fences on one blueprint are
        // kept apart.
        return BlueprintLibrary.WithPieces(blueprint, "@fence-" + prefab, pieces);
    }

    /// <summary>Where a building goes, and where it puts the trader, the board and the caravan.</summary>
    internal sealed record Result(
        Vector3 BuildingPosition,
        float BuildingRotationY,
        // null = not inferred: the caller's marker-or-fixed fallback decides.
        Vector3? TraderPosition,
        float TraderRotationY,
        Vector3? BoardPosition,
        float BoardRotationY,
        Vector3? CaravanPosition = null,
        float CaravanRotationY = 0f);

    /// <summary>
    /// One building's answer. The trader stands "inside" (on a floor past the entrance)
    /// or "front" (a step out of it); "file" and "seat" spots use their base for that
    /// when the spot itself isn't found. The board goes by the door, near the trader's
    /// door, at a fixed spot or at a blueprint position.
    /// </summary>
    internal static Result Solve(
        CampBlueprintConfig.Building building,
        BlueprintLibrary.Blueprint blueprint,
        float rotationY,
        CampBlueprintConfig.TraderSpot? trader,
        CampBlueprintConfig.BoardSpot? board)
    {
        Quaternion rotation = Quaternion.Euler(0f, rotationY, 0f);
        Entrance? entrance = FindEntrance(building, blueprint);
        Vector3 offset = new(building.Offset.x, 0f, building.Offset.y);
        Vector3? traderInBlueprint = null;
        float facing = 0f;
        // "file" and "seat" take the entrance rule from their Base. It is used when the seat is
        // missing, and for auto-positioning.
        string basis = (trader?.Mode is "file" or "seat") ? trader.Base : trader?.Mode ?? string.Empty;

        if (entrance is not null && basis is "inside" or "front")
        {
            Vector3 side = Vector3.Cross(Vector3.up, entrance.Outward);
            Vector3 sideN = side.normalized;
            // Inside, the trader stands at least 5 m in. In front, the trader stands Step out.
            // Both are shifted Side metres across the opening.
            traderInBlueprint = basis == "inside" ? InsideSpot(blueprint, entrance, Mathf.Max(5f, building.Step), CampBlueprintConfig.SkipFor(building.TraderId)) + sideN * building.Side : Flat(entrance.Position) + entrance.Outward * building.Step + sideN * building.Side;
            // on top of whatever floor the spot found
            if (basis == "inside") { traderInBlueprint += Vector3.up * building.FloorHint; }
            facing = Yaw(entrance.Outward);
        }
        // The entrance-based spot is kept before "file" or "seat" overwrite it, so
        // auto-positioning follows the base rule.
        Vector3? borrowed = traderInBlueprint;
        if (trader?.Mode == "file")
        {
            traderInBlueprint = new Vector3(trader.Offset.x, trader.Height ?? blueprint.Origin.y, trader.Offset.y) - blueprint.Origin;
            facing = trader.RotationY;
        }
        else if (trader?.Mode == "seat")
        {
            // The seat piece's own position and rotation are the answer; with several,
            // the one nearest the spot's offset.
            BlueprintLibrary.Piece? seat = blueprint.Pieces
                .Where(p => string.Equals(p.Prefab, trader.Prefab, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => trader.Offset == Vector2.zero ? 0f : (new Vector2(p.Position.x, p.Position.z) - trader.Offset).sqrMagnitude)
                .FirstOrDefault();
            if (seat is not null)
            {
                traderInBlueprint = seat.Position - blueprint.Origin;
                facing = seat.Rotation.eulerAngles.y;
            }
        }
        // Without an entrance-based spot, the file or seat spot itself is used for
        // auto-positioning.
        borrowed ??= traderInBlueprint;
        if (building.AutoPosition && borrowed is not null)
        {
            // The offset moves the building so the trader spot lands on the camp origin, after
            // rotation.
            offset = -(rotation * Flat(borrowed.Value));
        }
        Vector3? traderPosition = null;
        float traderRotationY = trader?.RotationY ?? 0f;
        if (traderInBlueprint is not null)
        {
            traderPosition = offset + rotation * traderInBlueprint.Value;
            traderRotationY = rotationY + facing;
        }
        else if (trader is { Mode: "fixed" })
        {
            // A fixed spot is already in camp coordinates: no offset, no rotation and height 0.
            traderPosition = new Vector3(trader.Offset.x, 0f, trader.Offset.y);
        }

        Vector3? boardPosition = null;
        float boardRotationY = board?.RotationY ?? 0f;
        Vector3? caravanPosition = null;
        float caravanRotationY = 0f;
        if (board is not null && board.Mode == "door" && entrance is not null)
        {
            // Out from the door, on the side away from the trader.
            Vector3 side = Vector3.Cross(Vector3.up, entrance.Outward);
            // The board goes to the side opposite the trader's Side offset. When Side is 0 it
            // takes the positive side.
            Vector3 sideN = side.normalized * (building.Side > 0f ? -1f : 1f);
            // Default depths: 3 m past the trader in "front" mode, otherwise 7.5 m. The default
            // side offset is 5 m.
            float depth = building.BoardOffset?.x ?? (trader?.Mode == "front" ? building.Step + 3f : 7.5f);
            float sideM = building.BoardOffset?.y ?? 5f;
            Vector3 boardInBlueprint = ClearBoardSpot(blueprint, building, Flat(entrance.Position) + entrance.Outward * depth + sideN * sideM, entrance.Outward);
            boardPosition = offset + rotation * boardInBlueprint;
            boardRotationY = rotationY + Yaw(entrance.Outward);
            // The caravan a little further out, on the other side of the board.
            Vector3 caravanInBlueprint = ClearBoardSpot(blueprint, building, Flat(entrance.Position) + entrance.Outward * (depth + 1f) - sideN * (sideM + 1.5f), entrance.Outward);
            caravanPosition = offset + rotation * caravanInBlueprint;
            caravanRotationY = rotationY + Yaw(sideN);
        }
        else if (board is not null && board.Mode == "near")
        {
            // Out from the door nearest the trader.
            Quaternion inverse = Quaternion.Inverse(rotation);
            // Without a trader position, the door nearest the building's origin is taken.
            Vector3 traderInBuilding = inverse * ((traderPosition ?? Vector3.zero) - offset);
            BlueprintLibrary.Piece? door = blueprint.Pieces
                .Where(p => IsDoor(p.Prefab))
                .OrderBy(p => (Flat(p.Position - blueprint.Origin) - Flat(traderInBuilding)).sqrMagnitude)
                .FirstOrDefault();
            if (door is not null)
            {
                Vector3 doorInBuilding = Flat(door.Position - blueprint.Origin); Vector3 aimed = Facing(door, Flat(traderInBuilding) - doorInBuilding); Vector3 side = Vector3.Cross(Vector3.up, aimed); Vector3 sideN = side.normalized;
                // The board goes 3.5 m out and 2.5 m across from that door. The caravan goes 4.5 m
                // out and 4 m to the other side.
                boardPosition = offset + rotation * ClearBoardSpot(blueprint, building, doorInBuilding + aimed * 3.5f + sideN * 2.5f, aimed);
                boardRotationY = rotationY + Yaw(aimed);
                caravanPosition = offset + rotation * ClearBoardSpot(blueprint, building, doorInBuilding + aimed * 4.5f - sideN * 4f, aimed);
                caravanRotationY = rotationY + Yaw(sideN);
            }
        }
        else if (board is not null && board.Mode == "fixed")
        {
            // Fixed boards are in camp coordinates, with height 0 and no rotation applied.
            boardPosition = new Vector3(board.Offset.x, 0f, board.Offset.y);
        }
        else if (board is not null && board.Mode == "file")
        {
            boardPosition = offset + rotation * (new Vector3(board.Offset.x, board.Height ?? blueprint.Origin.y, board.Offset.y) - blueprint.Origin);
            boardRotationY = rotationY + board.RotationY;
        }
        return new Result(offset, rotationY, traderPosition, traderRotationY, boardPosition, boardRotationY, caravanPosition, caravanRotationY);
    }

    /// <summary>
    /// The extra turn that points a building's entrance toward water: of 24 headings
    /// around the camp, the one whose ground 10 to 30 metres out lies lowest, water
    /// counting double and more.
    /// </summary>
    internal static float FaceWater(
        CampBlueprintConfig.Building building,
        BlueprintLibrary.Blueprint blueprint,
        Transform camp)
    {
        Entrance? entrance = FindEntrance(building, blueprint);
        if (entrance is null || ZoneSystem.instance == null) { return 0f; }
        float seaLevel = ZoneSystem.instance.m_waterLevel;
        float best = float.MaxValue;
        float bestHeading = 0f;
        for (int step = 0; step < 24; step++)
        {
            // 24 headings, 15° apart.
            float heading = step * 15f;
            Vector3 outward = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            float cost = 0f;
            foreach (float depth in new[] { 10f, 16f, 22f, 30f })
            {
                float groundY = CoastalCampPlacement.Height(camp.position + outward * depth);
                // Land adds its height above sea level. Water adds double its depth, negative,
                // plus −5 more. 2 m under water costs −9, while 2 m above costs +2.
                cost += groundY < seaLevel ? (groundY - seaLevel) * 2f - 5f : groundY - seaLevel;
            }
            if (cost < best) { best = cost; bestHeading = heading; }
        }
        // The camp's own yaw and the entrance's yaw are taken off, so this is the building turn
        // that points the entrance along the heading.
        return bestHeading - camp.eulerAngles.y - Yaw(entrance.Outward);
    }

    /// <summary>One building of a camp: where it stands and how it's turned.</summary>
    internal sealed record Placement(
        CampBlueprintConfig.Building Building,
        BlueprintLibrary.Blueprint Blueprint,
        Vector3 Position,
        float RotationY)
    {
        /// <summary>Half width and depth on the ground plane, with 1.5 m of margin.</summary>
        internal Vector2 Half => new(Blueprint.Size.x * 0.5f + 1.5f, Blueprint.Size.z * 0.5f + 1.5f);

        /// <summary>
        /// The farthest piece from the origin on the ground plane, plus 1.5 m. Max throws on a
        /// blueprint with no pieces.
        /// </summary>
        internal float Radius => Blueprint.Pieces.Max(p => new Vector2(p.Position.x - Blueprint.Origin.x, p.Position.z - Blueprint.Origin.z).magnitude) + 1.5f;

        /// <summary>Is a point, on the camp's own scale, within this structure's floor plan.</summary>
        internal bool Contains(Vector3 campPoint)
        {
            Vector3 local = Quaternion.Euler(0f, -RotationY, 0f) * (campPoint - Position);
            // The 1.5 m margin is taken off again, so only the bare footprint counts.
            return Mathf.Abs(local.x) <= Half.x - 1.5f && Mathf.Abs(local.z) <= Half.y - 1.5f;
        }
    }

    /// <summary>
    /// The whole camp's layout for one trader: its buildings and where the trader, the
    /// board, the caravan, the wagon and the dummy go, in camp coordinates.
    /// </summary>
    internal sealed record Plan(
        IReadOnlyList<Placement> Buildings,
        Vector3 TraderPosition,
        float TraderRotationY,
        bool FindFloor,
        bool Indoor,
        Vector3? BoardPosition,
        float BoardRotationY,
        bool DependsOnWater,
        string? Seat = null,
        Vector3? CaravanPosition = null,
        float CaravanRotationY = 0f,
        bool BoardExact = false,
        float SeatPull = 0f,
        Vector3? WagonPosition = null,
        float WagonRotationY = 0f,
        Vector3? DummyPosition = null,
        float DummyRotationY = 0f);

    /// <summary>The layout of one trader's camp, or null when nothing is configured for it.</summary>
    internal static Plan? PlanFor(
        string traderId,
        Func<CampBlueprintConfig.Building, BlueprintLibrary.Blueprint, float>? waterRotation = null)
    {
        List<CampBlueprintConfig.Building> buildings = CampBlueprintConfig.For(traderId).ToList();
        CampBlueprintConfig.TraderSpot? traderSpot = CampBlueprintConfig.TraderFor(traderId);
        CampBlueprintConfig.BoardSpot? boardSpot = CampBlueprintConfig.BoardFor(traderId);
        CampBlueprintConfig.BoardSpot? caravanSpot = CampBlueprintConfig.CaravanFor(traderId);
        CampBlueprintConfig.BoardSpot? wagonSpot = CampBlueprintConfig.WagonFor(traderId);
        CampBlueprintConfig.BoardSpot? dummySpot = CampBlueprintConfig.DummyFor(traderId);
        if (buildings.Count == 0 && traderSpot is null && boardSpot is null && caravanSpot is null && wagonSpot is null && dummySpot is null)
        {
            return null;
        }
        List<Placement> placed = new();
        Vector3? traderPosition = null, boardPosition = null;
        float traderRotation = traderSpot?.RotationY ?? 0f, boardRotation = boardSpot?.RotationY ?? 0f;
        Vector3? caravanPosition = null;
        float caravanRotation = 0f;
        bool dependsOnWater = false;
        foreach (CampBlueprintConfig.Building building in buildings)
        {
            BlueprintLibrary.Blueprint? bp = building.Load(out string note);
            // A blueprint that fails to load is logged and skipped. The remaining buildings are
            // still placed.
            if (bp is null) { Plugin.Log.LogWarning($"Camp {traderId}: {note}"); continue; }
            float chosen = building.RotationY;
            if (building.FaceWater)
            {
                dependsOnWater = true;
                // Without a water function, a water-facing building gets no turn.
                chosen = waterRotation is null ? 0f : waterRotation(building, bp);
            }
            // Trader and board spots are only offered until one building has answered. Each is
            // settled once, by the first building that places it.
            Result answer = Solve(building, bp, chosen, traderPosition is null ? traderSpot : null, boardPosition is null ? boardSpot : null);
            placed.Add(new Placement(building, bp, answer.BuildingPosition, chosen));
            if (traderPosition is null && answer.TraderPosition is not null) { traderPosition = answer.TraderPosition; traderRotation = answer.TraderRotationY; }
            if (boardPosition is null && answer.BoardPosition is not null) { boardPosition = answer.BoardPosition; boardRotation = answer.BoardRotationY; }
            if (caravanPosition is null && answer.CaravanPosition is not null) { caravanPosition = answer.CaravanPosition; caravanRotation = answer.CaravanRotationY; }
        }
        // Fixed spots that no building placed fall back to their raw offsets, at height 0.
        traderPosition ??= traderSpot is { Mode: "fixed" } ? new Vector3(traderSpot.Offset.x, 0f, traderSpot.Offset.y) : null;
        boardPosition ??= boardSpot is { Mode: "fixed" } ? new Vector3(boardSpot.Offset.x, 0f, boardSpot.Offset.y) : null;
        Vector3 spot = traderPosition ?? Vector3.zero;
        // An "inside" spot is indoors; a "front" one is not; any other is indoors when
        // it falls within one of the buildings.
        bool indoor = traderSpot?.Mode == "inside" || traderSpot?.Mode != "front" && placed.Any(p => p.Contains(spot));
        // A fixed spot with a height of its own stands at that height; any spot without
        // one has its floor found.
        if (traderSpot?.Mode == "fixed")
        {
            if (traderSpot.Height is not null) { spot.y = traderSpot.Height.Value; }
        }
        // Any configured spot without its own height gets its floor looked up, not just a fixed
        // one.
        bool findFloor = traderSpot is not null && traderSpot.Height is null;
        // "file" positions are read in the first placed building's blueprint frame and carried
        // with that building's position and turn.
        if (caravanSpot?.Mode == "file" && placed.Count > 0)
        {
            Placement main = placed[0];
            caravanPosition = main.Position + Quaternion.Euler(0f, main.RotationY, 0f) * (new Vector3(caravanSpot.Offset.x, caravanSpot.Height ?? main.Blueprint.Origin.y, caravanSpot.Offset.y) - main.Blueprint.Origin);
            caravanRotation = main.RotationY + caravanSpot.RotationY;
        }
        else if (caravanSpot?.Mode == "local")
        {
            caravanPosition = new Vector3(caravanSpot.Offset.x, 0f, caravanSpot.Offset.y);
            caravanRotation = caravanSpot.RotationY;
        }
        // No caravan spot yet: beside the board.
        if (caravanPosition is null && boardPosition is not null)
        {
            // In the board's frame: 5.5 m to its left and 0.5 m forward, turned 90° from it.
            caravanPosition = boardPosition.Value + Quaternion.Euler(0f, boardRotation, 0f) * new Vector3(-5.5f, 0f, 0.5f);
            caravanRotation = boardRotation + 90f;
        }
        Vector3? wagonPosition = null;
        float wagonRotation = 0f;
        if (wagonSpot?.Mode == "file" && placed.Count > 0)
        {
            Placement main = placed[0];
            wagonPosition = main.Position + Quaternion.Euler(0f, main.RotationY, 0f) * (new Vector3(wagonSpot.Offset.x, wagonSpot.Height ?? main.Blueprint.Origin.y, wagonSpot.Offset.y) - main.Blueprint.Origin);
            wagonRotation = main.RotationY + wagonSpot.RotationY;
        }
        else if (wagonSpot?.Mode == "local")
        {
            wagonPosition = new Vector3(wagonSpot.Offset.x, 0f, wagonSpot.Offset.y);
            wagonRotation = wagonSpot.RotationY;
        }
        Vector3? dummyPosition = null;
        float dummyRotation = 0f;
        if (dummySpot?.Mode == "file" && placed.Count > 0)
        {
            Placement main = placed[0];
            dummyPosition = main.Position + Quaternion.Euler(0f, main.RotationY, 0f) * (new Vector3(dummySpot.Offset.x, dummySpot.Height ?? main.Blueprint.Origin.y, dummySpot.Offset.y) - main.Blueprint.Origin);
            dummyRotation = main.RotationY + dummySpot.RotationY;
        }
        else if (dummySpot?.Mode == "local")
        {
            dummyPosition = new Vector3(dummySpot.Offset.x, 0f, dummySpot.Offset.y);
            dummyRotation = dummySpot.RotationY;
        }
        else if (boardPosition is not null)
        {
            // Mirrored to the caravan, on the other side of the board.
            dummyPosition = boardPosition.Value + Quaternion.Euler(0f, boardRotation, 0f) * new Vector3(5.5f, 0f, 0.5f);
            dummyRotation = boardRotation;
        }
        return new Plan(placed, spot, traderRotation, findFloor, indoor, boardPosition, boardRotation, dependsOnWater,
            traderSpot?.Mode == "seat" ? traderSpot.Prefab : null, caravanPosition, caravanRotation,
            boardSpot?.Mode == "file", traderSpot?.Mode == "seat" ? traderSpot.Pull : 0f,
            wagonPosition, wagonRotation, dummyPosition, dummyRotation);
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
    private static float Yaw(Vector3 dir) => Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
}
