/*
 * Looks up GraphNode records in a LiteDB file's "nodes" collection by exact name and type, by
 * embedding similarity to a query text, and by related members of a class or method. Each method
 * first checks that the file exists, returning null or an empty list if not, then opens the
 * database read-only only for that call, so no connection is held between calls. Semantic
 * retrieval gets the query vector from QwenApiService and ranks the candidate nodes in memory.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QwenAPI.Core
{
    public class RagDataService
    {
        private readonly string _dbPath;
        private readonly QwenApiService _apiService;

        public RagDataService(string dbPath, QwenApiService apiService)
        {
            _dbPath = dbPath;
            _apiService = apiService;
        }

        /// <summary>
        /// 精确匹配查找 (按名称与类型)
        /// </summary>
        public GraphNode FindExactMatch(string name, string expectedType)
        {
            if (!File.Exists(_dbPath)) return null;
            using (var db = new LiteDatabase($"Filename={_dbPath};ReadOnly=true"))
            {
                // The name may match either FullName or Name, but Type must equal expectedType
                // exactly; FindOne gives null when nothing matches and one node when several do.
                return db.GetCollection<GraphNode>("nodes").FindOne(x =>
                    (x.FullName == name || x.Name == name) && x.Type == expectedType);
            }
        }

        /// <summary>
        /// RAG 语义向量检索
        /// </summary>
        public async Task<List<GraphNode>> RetrieveBestMatchAsync(string queryText, string allowedType = null, int topK = 1)
        {
            if (!File.Exists(_dbPath)) return new List<GraphNode>();

            // A failed embedding gives a zero vector, which would score every node 0 and return
            // the first stored ones, so it returns no node instead.
            float[] vector = await _apiService.GetEmbeddingAsync(queryText);
            if (vector.All(v => v == 0)) return new List<GraphNode>();

            using (var db = new LiteDatabase($"Filename={_dbPath};ReadOnly=true"))
            {
                var collection = db.GetCollection<GraphNode>("nodes");
                var query = collection.Query();

                if (!string.IsNullOrEmpty(allowedType))
                    query = query.Where(x => x.Type == allowedType);

                // Only the type filter runs inside the database; every remaining node is loaded
                // and scored in memory.
                var nodes = query.ToList();

                // Nodes without an embedding are skipped. With topK 1 and scores 0.9 and 0.7, only
                // the 0.9 node is returned; a topK of 0 returns an empty list.
                return nodes
                    .Where(x => x.Embedding != null)
                    .Select(node => new { Node = node, Score = CosineSimilarity(vector, node.Embedding) })
                    .OrderByDescending(x => x.Score)
                    .Take(topK)
                    .Select(r => r.Node)
                    .ToList();
            }
        }

        /// <summary>
        /// 获取上下文：如果是类，找该类下所有方法；如果是方法，找同类下同名的方法（重载）
        /// </summary>
        public List<GraphNode> GetExtendedDetails(GraphNode targetNode)
        {
            if (!File.Exists(_dbPath)) return new List<GraphNode>();

            using (var db = new LiteDatabase($"Filename={_dbPath};ReadOnly=true"))
            {
                var collection = db.GetCollection<GraphNode>("nodes");
                List<GraphNode> details = new List<GraphNode>();

                if (targetNode.Type == "Class" || targetNode.Type == "Struct")
                {
                    // Stored child ids take precedence. The signature prefix is used only when
                    // none are stored: "Name." for members and "Name(" for constructors, so class
                    // "Point" does not pick up "Point3d..." signatures.
                    if (targetNode.RelatedNodeIds?.Count > 0)
                    {
                        foreach (var id in targetNode.RelatedNodeIds)
                        {
                            var child = collection.FindById(id);
                            if (child != null) details.Add(child);
                        }
                    }
                    else
                    {
                        details.AddRange(collection.Find(x => x.Type == "Method" && x.Signature != null && (x.Signature.StartsWith(targetNode.Name + ".") || x.Signature.StartsWith(targetNode.Name + "("))));
                    }
                }
                else if (targetNode.Type == "Method")
                {
                    // The parent is the first node whose RelatedNodeIds contains this method's id;
                    // with no parent the result is empty, and otherwise it includes the target
                    // method itself, since it is one of the parent's children with the same name.
                    var parent = collection.FindOne(x => x.RelatedNodeIds.Contains(targetNode.Id));
                    if (parent != null)
                    {
                        foreach (var id in parent.RelatedNodeIds)
                        {
                            var sibling = collection.FindById(id);
                            if (sibling != null && sibling.Name == targetNode.Name) details.Add(sibling);
                        }
                    }
                }

                return details;
            }
        }

        /// <summary>
        /// Returns 0 for different lengths or a zero-norm vector, else the dot product divided by
        /// the product of the norms; for example (1,0) and (1,1) give 1 / √2 ≈ 0.707.
        /// </summary>
        private static double CosineSimilarity(float[] vecA, float[] vecB)
        {
            if (vecA.Length != vecB.Length) return 0;
            double dot = 0.0, normA = 0.0, normB = 0.0;
            for (int i = 0; i < vecA.Length; i++)
            {
                dot += vecA[i] * vecB[i];
                normA += vecA[i] * vecA[i];
                normB += vecB[i] * vecB[i];
            }
            return (normA == 0 || normB == 0) ? 0 : dot / (Math.Sqrt(normA) * Math.Sqrt(normB));
        }
    }
}
