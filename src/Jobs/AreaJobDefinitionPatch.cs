/*
 * A deferred patch that builds one area job definition from a JSON node with the supplied factory.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Jobs
{
	public class AreaJobDefinitionPatch : AreaJobTracker.AreaJobPatches.IAreaJobPatch
	{
		public JObject Node;
		public Func<JObject, IAreaJobDefinition> Create;

		public int Index { get; }

		public AreaJobDefinitionPatch(int index, JObject node, Func<JObject, IAreaJobDefinition> create)
		{
			Index = index;
			Node = node;
			Create = create;
		}

		public void Consume(Dictionary<string, IAreaJobDefinition> defs)
		{
			// The result is stored under its own identifier, so a later patch with the same
			// identifier replaces an earlier one.
			IAreaJobDefinition definition = Create(Node);
			defs[definition.Identifier] = definition;
		}
	}
}
