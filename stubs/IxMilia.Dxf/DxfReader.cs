// Part of the stand-in for the IxMilia.Dxf package (not served here): walks the group code pairs.
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

internal sealed class DxfReader
{
    private readonly List<DxfCodePair> _pairs = new();
    private int _index;

    public DxfReader(string text)
    {
        var lines = text.TrimStart('\uFEFF').Split('\n');
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            var code = lines[i].Trim();
            if (code.Length == 0 && i + 2 >= lines.Length)
                break;
            _pairs.Add(new DxfCodePair(int.Parse(code), lines[i + 1].TrimEnd('\r')));
        }
    }

    private bool AtEnd => _index >= _pairs.Count;
    private DxfCodePair Current => _pairs[_index];
    private bool At(string entityType) => !AtEnd && Current.Code == 0 && Current.Value.Trim() == entityType;

    public DxfFile Read()
    {
        var file = new DxfFile();
        while (!AtEnd)
        {
            if (!At("SECTION"))
            {
                _index++;
                continue;
            }
            _index++;
            var name = !AtEnd && Current.Code == 2 ? Current.Value.Trim() : "";
            _index++;
            switch (name)
            {
                case "HEADER": ReadHeader(file.Header); break;
                case "TABLES": ReadTables(file.Layers); break;
                case "BLOCKS": ReadBlocks(file.Blocks); break;
                case "ENTITIES": file.Entities.AddRange(ReadEntities("ENDSEC")); break;
            }
            while (!AtEnd && !At("ENDSEC"))
                _index++;
            _index++;
        }
        return file;
    }

    private void ReadHeader(DxfHeader header)
    {
        for (; !AtEnd && !At("ENDSEC"); _index++)
        {
            // Only $INSUNITS is read from the header, and the other header variables keep their
            // defaults. IxMilia.Dxf reads them all.
            if (Current.Code == 9 && Current.Value.Trim() == "$INSUNITS" && _index + 1 < _pairs.Count)
                header.DefaultDrawingUnits = (DxfUnits)_pairs[++_index].Int;
        }
    }

    private void ReadTables(List<DxfLayer> layers)
    {
        while (!AtEnd && !At("ENDSEC"))
        {
            if (!At("LAYER"))
            {
                _index++;
                continue;
            }
            var layer = new DxfLayer("");
            foreach (var pair in ReadGroup())
            {
                switch (pair.Code)
                {
                    case 2: layer.Name = pair.Value; break;
                    case 62:
                        layer.Color = new DxfColor((short)Math.Abs(pair.Int));
                        layer.IsLayerOn = pair.Int >= 0;
                        break;
                    case 70: layer.IsFrozen = (pair.Int & 1) != 0; break;
                }
            }
            layers.Add(layer);
        }
    }

    private void ReadBlocks(List<DxfBlock> blocks)
    {
        while (!AtEnd && !At("ENDSEC"))
        {
            if (!At("BLOCK"))
            {
                _index++;
                continue;
            }
            var block = new DxfBlock();
            double x = 0, y = 0, z = 0;
            foreach (var pair in ReadGroup())
            {
                switch (pair.Code)
                {
                    case 2: block.Name = pair.Value; break;
                    case 8: block.Layer = pair.Value; break;
                    case 10: x = pair.Double; break;
                    case 20: y = pair.Double; break;
                    case 30: z = pair.Double; break;
                }
            }
            block.BasePoint = new DxfPoint(x, y, z);
            block.Entities.AddRange(ReadEntities("ENDBLK"));
            if (At("ENDBLK"))
                ReadGroup();
            blocks.Add(block);
        }
    }

    /// <summary>Reads entities up to (not past) the 0/<paramref name="end"/> pair or the section end.</summary>
    private List<DxfEntity> ReadEntities(string end)
    {
        var entities = new List<DxfEntity>();
        while (!AtEnd && !At(end) && !At("ENDSEC"))
        {
            var type = Current.Value.Trim();
            var group = ReadGroup();
            // Entity types not listed here are skipped. IxMilia.Dxf reads many more, such as POINT
            // and SOLID.
            DxfEntity? entity = type switch
            {
                "LINE" => new DxfLine(),
                "CIRCLE" => new DxfCircle(),
                "ARC" => new DxfArc(),
                "ELLIPSE" => new DxfEllipse(),
                "LWPOLYLINE" => new DxfLwPolyline(),
                "POLYLINE" => new DxfPolyline(),
                "TEXT" => new DxfText(),
                "MTEXT" => new DxfMText(),
                "SPLINE" => new DxfSpline(),
                "INSERT" => new DxfInsert(),
                _ => null
            };
            if (entity == null)
                continue;
            foreach (var pair in group)
                entity.Read(pair);
            entities.Add(entity);

            // A POLYLINE is followed by its VERTEX entities; an INSERT with attributes (66 = 1) by
            // its ATTRIBs. Both sequences end with SEQEND.
            bool hasSequence = entity is DxfPolyline || group.Any(p => p.Code == 66 && p.Int == 1);
            while (hasSequence && !AtEnd && !At("SEQEND") && !At(end) && !At("ENDSEC"))
            {
                var isVertex = At("VERTEX");
                var vertexGroup = ReadGroup();
                // The ATTRIB entities after an INSERT are read past and dropped. IxMilia.Dxf keeps
                // them in the insert's Attributes.
                if (isVertex && entity is DxfPolyline polyline)
                {
                    var vertex = new DxfVertex();
                    foreach (var pair in vertexGroup)
                        vertex.Read(pair);
                    polyline.Vertices.Add(vertex);
                }
            }
            if (hasSequence && At("SEQEND"))
                ReadGroup();
        }
        return entities;
    }

    /// <summary>Returns the pairs after the current 0 pair up to the next 0 pair, moving past them.</summary>
    private List<DxfCodePair> ReadGroup()
    {
        var group = new List<DxfCodePair>();
        for (_index++; !AtEnd && Current.Code != 0; _index++)
            group.Add(Current);
        return group;
    }
}
