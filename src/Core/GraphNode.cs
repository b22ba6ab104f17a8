/*
 * A LiteDB record for one SDK item. It holds an id marked as the document key, names, a type, a
 * summary, a signature, an embedding vector and the ids of related nodes.
 */
using System;
using System.Collections.Generic;
using LiteDB; 

namespace QwenAPI.Core
{
    public class GraphNode
    {
        [BsonId]
        public int Id { get; set; } 

        public string Name { get; set; }      
        public string FullName { get; set; }  
        public string Type { get; set; }      

        public string Summary { get; set; }   
        public string Signature { get; set; } 

        public float[] Embedding { get; set; } 
        
        public List<int> RelatedNodeIds { get; set; } = new List<int>();
    }
}
