/*
 * Reduces a point list to fewer vertices with Ramer-Douglas-Peucker. DouglasPeucker drops a
 * closing duplicate, marks the kept indices through SimplificarRecursivo, then rebuilds the list
 * in its original order. Distances are measured in the XY plane only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Vellaren.Services.Utilidades
{
    /// <summary>
    /// Algoritmo de Ramer-Douglas-Peucker para reduzir número de vértices do polígono.
    /// Preserva o formato geral da geometria enquanto elimina pontos quase colineares.
    /// </summary>
    public static class ContornoSimplificador
    {
        // Tolerância padrão em pés (0.16 pés ≈ 49mm)
        public const double TOLERANCIA_PADRAO_FT = 0.16;
        public const int MAX_SEGMENTOS_POR_LOOP = 300;
        public const int MAX_ARESTAS_TOTAL = 60000;

        /// <summary>
        /// Simplifica um contorno (loop) com base na tolerância.
        /// </summary>
        public static List<XYZ> DouglasPeucker(List<XYZ> pontos, double tolerancia)
        {
            // Lists with fewer than four points are returned unchanged, as the same list instance.
            if (pontos.Count < 4) return pontos;

            // A loop counts as closed when its last point lies within 1e-6 of the first. That
            // duplicate is removed so it cannot act as an interior vertex, and it is added back at
            // the end.
            bool fechado = pontos[0].DistanceTo(pontos[pontos.Count - 1]) < 1e-6;
            var aBase = fechado ? pontos.Take(pontos.Count - 1).ToList() : pontos;

            if (aBase.Count < 3) return pontos;

            var mantidos = new bool[aBase.Count];
            // Both ends are always kept. Example with tolerance 0.16: (0,0),(1,0.05),(2,0),(3,0)
            // has its farthest interior point only 0.05 from the end segment, so the result is
            // (0,0),(3,0).
            mantidos[0] = true;
            mantidos[aBase.Count - 1] = true;
            SimplificarRecursivo(aBase, 0, aBase.Count - 1, tolerancia, mantidos);

            var resultado = new List<XYZ>();
            for (int i = 0; i < aBase.Count; i++)
                if (mantidos[i]) resultado.Add(aBase[i]);

            if (fechado) resultado.Add(resultado[0]);
            return resultado;
        }

        private static void SimplificarRecursivo(List<XYZ> pts, int ini, int fim, double tol, bool[] mantidos)
        {
            if (fim <= ini + 1) return;

            var maiorDist = -1.0;
            int indice = -1;
            for (int i = ini + 1; i < fim; i++)
            {
                var d = DistanciaPontoSegmento(pts[i], pts[ini], pts[fim]);
                if (d > maiorDist) { maiorDist = d; indice = i; }
            }

            // Only a point farther than the tolerance is kept. It then becomes a shared endpoint
            // of both halves, which are simplified independently; on a tie the first point found
            // wins.
            if (indice > 0 && maiorDist > tol)
            {
                mantidos[indice] = true;
                SimplificarRecursivo(pts, ini, indice, tol, mantidos);
                SimplificarRecursivo(pts, indice, fim, tol, mantidos);
            }
        }

        private static double DistanciaPontoSegmento(XYZ p, XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // When a and b coincide in plan, falls back to the plain distance to a.
            if (lenSq < 1e-12) return p.DistanceTo(a);

            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            // Clamping t to [0,1] gives the distance to the segment rather than to the infinite
            // line.
            t = Math.Max(0, Math.Min(1, t));
            // The projection keeps p's own Z, so height differences do not count.
            var proj = new XYZ(a.X + t * dx, a.Y + t * dy, p.Z);
            return p.DistanceTo(proj);
        }
    }
}
