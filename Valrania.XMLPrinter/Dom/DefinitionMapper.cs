using System;
using System.Data;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter.Dom
{
	/// <summary>
	/// Class, representing learning process for definition
	/// </summary>
	class DefinitionMapper
	{
		private Definition definition;
		private Dictionary<long, Document> documents = new Dictionary<long, Document>();
		/// <summary>
		/// Minimum score a candidate must exceed to be tagged. With weights summing to 1 the
		/// highest possible score is 1.0, so a candidate needs more than three quarters of the full
		/// fit.
		/// </summary>
		private const double SCORE_MIN = 0.75;
		/// <summary>
		/// Told of Learn's progress: the field being learned, the share of the fields and of the
		/// field done; (null, 1, 1) once learning has ended.
		/// </summary>
		internal Action<Definition.Field, double, double> Progress;
		public DefinitionMapper(Definition definition)
		{
			this.definition = definition;
			using(IDataReader reader = DB.Singleton.GetDefinitionDocuments(definition.ID))
			{
				while(reader.Read())
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.LoadXml((string)reader["xml"]);
					Document document = new Document();
					document.LoadFromXml(xmlDocument, string.Empty);
					documents.Add((long)reader["id"], document);
				}
			}
		}
		public Dictionary<long, Document> Documents
		{
			get
			{
				return this.documents;
			}
		}
		/// <summary>
		/// Walks the dictionary in enumeration order. Returns null when index is beyond the count.
		/// </summary>
		public Document GetDocument(int index)
		{
			Document document = null;
			foreach(KeyValuePair<long, Document> kvp in documents)
			{
				if(index == 0)
				{
					document = kvp.Value;
					break;
				}
				index--;
			}
			return document;
		}
		public void SaveDocument(Document document)
		{
			if(!this.documents.ContainsValue(document))
				return;
			foreach(KeyValuePair<long, Document> kvp in this.documents)
			{
				if(kvp.Value == document)
				{
					XmlDocument xmlDocument = new XmlDocument();
					// The import works on a copy, so removing the image nodes does not alter the
					// in-memory document.
					xmlDocument.AppendChild(xmlDocument.ImportNode(document.XmlDocument.DocumentElement, true));//clone given document to xmlDocument
					foreach(XmlNode node in xmlDocument.SelectNodes("//image"))
						node.ParentNode.RemoveChild(node); //remove 'image' nodes (we don't need pictures of pages in database)
					DB.Singleton.SaveDefinitionDocument(kvp.Key, definition.ID, xmlDocument.OuterXml);
					break;
				}
			}
		}
		public void AddDocument(Document document)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.AppendChild(xmlDocument.ImportNode(document.XmlDocument.DocumentElement, true));//clone given document to xmlDocument
			foreach(XmlNode node in xmlDocument.SelectNodes("//image"))
				node.ParentNode.RemoveChild(node);//remove 'image' nodes
			// A key of 0 saves a new row. The returned id keys the document from then on.
			long id = DB.Singleton.SaveDefinitionDocument(0, definition.ID, xmlDocument.OuterXml);
			documents.Add(id, document);
		}
		public void RemoveDocument(Document document)
		{
			if(!this.documents.ContainsValue(document))
				return;
			foreach(KeyValuePair<long, Document> kvp in this.documents)
			{
				if(kvp.Value == document)
				{
					DB.Singleton.RemoveDefinitionDocument(kvp.Key);
					// Removing the entry changes the dictionary, so the loop must break at once
					// before the enumerator advances.
					this.documents.Remove(kvp.Key);
					break;
				}
			}
		}
		public double MapDocument(Document document)
		{
			bool partiallyDone = false;
			Definition.Field field;

			//iteration 1 - find elements in order of field's level (from top to down in hierarchy) - in document order
			do
			{
				partiallyDone = false;
				field = this.definition.RootField;
				while((field = field.GetNextField()) != null)
				{
					if(field.Type == Definition.FieldType.Element)//only elements are mapped, hence plain text, links and hyperlinks are not mapped, thus not learned
					{
						partiallyDone |= MapElements(document, field);
					}
				}
			} while(partiallyDone);//until no elements found

			//calc match percent and return
			double percent = 0.0d;
			// Score attributes serve as the old score during matching. They are averaged and then
			// removed so the next mapping of this document starts without them.
			XmlNodeList nodeList = document.XmlDocument.SelectNodes("//text[@score]");
			foreach(XmlElement element in nodeList)
			{
				percent += Convert.ToDouble(element.GetAttribute("score"), NumberFormatInfo.InvariantInfo);
				element.RemoveAttribute("score");
			}
			return nodeList.Count > 0 ? percent / nodeList.Count : 0.0d;
		}
		private static bool MapElements(Document document, Definition.Field field)
		{
			FieldExt fieldExt = new FieldExt(field);
			//not learned or already mapped - nothing to do
			if(fieldExt.Alignment == String.Empty || document.GetElements(-1, field.LocalName, null).Count > 0)
				return false;
			Definition.Field refField = null;//reference field
			if(fieldExt.RelativeTo != String.Empty)//relative reference field
			{
				refField = field.Owner.GetField(fieldExt.RelativeTo);
				if(document.GetElements(-1, refField.LocalName, null).Count == 0)//if reference field not already mapped - not possible to map relative one
					return false;
			}
			bool learnedSomething = false;
			Document.Element refElement;
			foreach(Document.Page page in document)
			{
				// A Single structure occurs once, so at most one match per page is taken, placed
				// relative to the last reference element on that page. The root and other
				// structures repeat, their instances told apart by group.
				if(field.Parent.Single)//only one instance of structure in document
				{
					//this is single instance of structure - get reference element on current page and find best match for it
					refElement = refField != null ? GetLastRefElementOnPage(document, page.Number, refField) : null;
					Document.TextElement element = FindBestMatch(document, page, field, refField, refElement);
					if(element != null)
						learnedSomething = true;
				}
				else
				{
					// The reference field shares this field's table or array parent. Each
					// reference element on the page anchors its own match, which takes over the
					// reference element's group.
					if(refField != null && refField.Parent == field.Parent)
					{
						//reference element in table or array and reference field in the same table or array
						//this meanse there may be many instances of structure in document, and reference element for each element in element's page
						//iterating through all reference elements in current page and find best matches for them
						//default group is assigned
						List<Document.TextElement> refElements = document.GetElements(page.Number, refField.LocalName, null);
						foreach(Document.TextElement element in refElements)
						{
							Document.TextElement bestMatch = FindBestMatch(document, page, field, refField, element);
							if(bestMatch != null)
							{
								learnedSomething = true;
								bestMatch.Group = element.Group;
							}
						}
					}
					else if(refField == null || refField.Parent != field.Parent)
					{
						//reference element is somewhere on this page, and there is no corresponding element inside of current structure on this page
						//this element should be used as a reference for all of it's siblings
						//this meanse there may be more instances of structure on current page, and all these instances should have the same reference element
						//also default group is assigned
						refElement = refField != null ? GetLastRefElementOnPage(document, page.Number, refField) : null;
						//iterate while we have candidates
						Document.Element element = FindBestMatch(document, page, field, refField, refElement);
						// Group numbers continue after the highest existing one for this field, so
						// instances on later pages do not reuse numbers.
						int groupNumber = GetNextGroupNumber(document, field);
						if(element != null)
						{
							learnedSomething = true;
							element.Group = Convert.ToString(groupNumber++);//use same group number for this element and all it's siblings
						}
						while(element != null)
						{
							// Each next sibling is searched relative to the previous match, using
							// the learned offsets in slots 4-7. The loop ends when no element
							// scores high enough.
							element = FindBestMatchEx(document, page, field, element);//this method analyzes and updates only records with already assigned group
							if(element != null)
								element.Group = Convert.ToString(groupNumber++);
						}
					}
					else
					{
						throw new NotImplementedException("Invalid field state while mapping document. Field name: " + field.FullName);
					}
				}
			}
			return learnedSomething;
		}
		private static Document.TextElement FindBestMatch(Document document, Document.Page page, Definition.Field field, Definition.Field refField, Document.Element refElement)
		{
			FieldExt fieldExt = new FieldExt(field);
			FieldExt refFieldExt = null;
			if(refField != null)
				refFieldExt = new FieldExt(refField);
			double bestScore = 0.0d;
			Document.TextElement element = null;
			foreach(Document.TextElement candidate in page.TextElements)
			{
				int left = candidate.Left;
				if(fieldExt.Alignment == "center")
					left += candidate.Width / 2;
				else if(fieldExt.Alignment == "right")
					left += candidate.Width;
				int top = candidate.Top;
				if(refElement != null)//it's a relative field
				{
					if(refFieldExt.Alignment == "left")
						left -= refElement.Left;
					else if(refFieldExt.Alignment == "right")
						left -= refElement.Left + refElement.Width;
					else if(refFieldExt.Alignment == "center")
						left -= refElement.Left + refElement.Width / 2;
					top -= refElement.Top;
				}
				double score = 0.0d;
				// Each term gives its full weight at an exact match and falls linearly to zero at
				// 100 units off for position (50 for size). Example: reference x 200, candidate
				// left 230 gives (100-30)/100 = 0.7 of weight 0. Only slots 0-3 are used here;
				// FindBestMatchEx uses 4-7.
				score += Math.Max(0.0d, 100.0d - Math.Abs((double)(fieldExt.References[0]) - left)) / 100.0d * (double)(fieldExt.Weights[0]);
				score += Math.Max(0.0d, 100.0d - Math.Abs((double)(fieldExt.References[1]) - top)) / 100.0d * (double)(fieldExt.Weights[1]);
				score += Math.Max(0.0d, 50.0d - Math.Abs((double)(fieldExt.References[2]) - candidate.Width)) / 50.0d * (double)(fieldExt.Weights[2]);
				score += Math.Max(0.0d, 50.0d - Math.Abs((double)(fieldExt.References[3]) - candidate.Height)) / 50.0d * (double)(fieldExt.Weights[3]);

				double oldScore = 0.0d;
				if(candidate.XmlElement.HasAttribute("score"))
					oldScore = Convert.ToDouble(candidate.XmlElement.GetAttribute("score"), NumberFormatInfo.InvariantInfo);
				// The candidate must also beat any score already stored on the element. A later
				// field can take over an element only by fitting it better than the field that
				// tagged it before.
				if(score > SCORE_MIN && score > bestScore && score > oldScore)
				{
					bestScore = score;
					element = candidate;
				}
			}
			if(element != null)
			{
				element.ID = field.LocalName;
				// The score is written as an invariant string so a later read with InvariantInfo
				// parses it the same way under any culture.
				element.XmlElement.SetAttribute("score", Convert.ToString(bestScore, NumberFormatInfo.InvariantInfo));
			}
			return element;
		}
		private static Document.Element FindBestMatchEx(Document document, Document.Page page, Definition.Field field, Document.Element refElement)
		{
			FieldExt fieldExt = new FieldExt(field);
			double bestScore = 0.0d;
			Document.TextElement element = null;
			foreach(Document.TextElement candidate in page.TextElements)
			{
				// Offsets are taken between the two elements' left, right or center edges,
				// following this field's own alignment.
				int left = candidate.Left - refElement.Left;
				int top = candidate.Top - refElement.Top;
				if(fieldExt.Alignment == "right")
					left += candidate.Width - refElement.Width;
				else if(fieldExt.Alignment == "center")
					left += candidate.Width / 2 - refElement.Width / 2;
				double score = 0.0d;
				score += Math.Max(0.0d, 100.0d - Math.Abs((double)(fieldExt.References[4]) - left)) / 100.0d * (double)(fieldExt.Weights[4]);
				score += Math.Max(0.0d, 100.0d - Math.Abs((double)(fieldExt.References[5]) - top)) / 100.0d * (double)(fieldExt.Weights[5]);
				score += Math.Max(0.0d, 50.0d - Math.Abs((double)(fieldExt.References[6]) - candidate.Width)) / 50.0d * (double)(fieldExt.Weights[6]);
				score += Math.Max(0.0d, 50.0d - Math.Abs((double)(fieldExt.References[7]) - candidate.Height)) / 50.0d * (double)(fieldExt.Weights[7]);

				double oldScore = 0.0d;
				if(candidate.XmlElement.HasAttribute("score"))
					oldScore = Convert.ToDouble(candidate.XmlElement.GetAttribute("score"), NumberFormatInfo.InvariantInfo);
				if(score > SCORE_MIN && score > bestScore && score > oldScore)
				{
					bestScore = score;
					element = candidate;
				}
			}
			if(element != null)
			{
				element.ID = field.LocalName;
				element.XmlElement.SetAttribute("score", Convert.ToString(bestScore, NumberFormatInfo.InvariantInfo));
			}
			return element;
		}
		private static int GetNextGroupNumber(Document document, Definition.Field field)
		{
			int maxGroup = 0;
			List<Document.TextElement> elements = document.GetElements(-1, field.LocalName, null);
			foreach(Document.TextElement element in elements)
			{
				int group = Convert.ToInt32(element.Group);
				if(group >= maxGroup)
					maxGroup = group + 1;
			}
			return maxGroup;
		}
		private static Document.Element GetLastRefElementOnPage(Document document, int pageNumber, Definition.Field refField)
		{
			Document.Element refElement = null;
			List<Document.TextElement> refElements = document.GetElements(pageNumber, refField.LocalName, null);
			if(refElements.Count > 0)
				refElement = refElements[refElements.Count-1];
			return refElement;
		}
		public void Learn()
		{
			// Weights convert positions relative to the reference field's alignment, so every
			// alignment must be set before any weights are computed.
			CalculateAlignment();//we need to establish alignment for all fileds first, before calculating elements numerical weights
			//iteration through definition fields - from parent to child
			CalculateWeights();
			if(this.Progress != null)
				this.Progress(null, 1, 1);
		}
		private void CalculateAlignment()
		{
			//set all alignments to string.empty, to indicate all alignments are not calculated yet
			Definition.Field field = this.definition.RootField;
			while((field = field.GetNextField()) != null)
			{
				if(field.Type == Definition.FieldType.Element)
				{
					FieldExt fe = new FieldExt(field);
					fe.Alignment = String.Empty;
				}
			}

			// Fields whose reference field has no alignment yet are skipped and the scan repeats
			// while the last scan set an alignment. A field with no tagged elements in any sample
			// keeps an empty alignment, and so do the fields placed relative to it.
			bool notFinished = true;//used for situation when alignment is relative and relative field is not learned
			bool aligned = true;//whether the last scan set an alignment
			while(notFinished && aligned)
			{
				notFinished = false;
				aligned = false;
				field = this.definition.RootField;
				while((field = field.GetNextField()) != null)
				{
					if(field.Type == Definition.FieldType.Element)
					{
						FieldExt fe = new FieldExt(field);
						if(fe.Alignment == String.Empty)
						{
							Definition.Field refField = null;//reference field
							FieldExt refFieldExt = null;
							if(fe.RelativeTo != String.Empty)
							{
								refField = field.Owner.GetField(fe.RelativeTo);
								refFieldExt = new FieldExt(refField);
								if(refFieldExt.Alignment == String.Empty)//relative field is not learned yet
								{
									notFinished = true;
									continue;//try next element
								}
							}
							int minLeft = int.MaxValue;
							int maxLeft = int.MinValue;
							int minCenter = int.MaxValue;
							int maxCenter = int.MinValue;
							int minRight = int.MaxValue;
							int maxRight = int.MinValue;
							foreach(Document document in this.documents.Values)
							{
								foreach(Document.TextElement textElement in document.GetElements(-1, field.LocalName, null))
								{
									// The last element of the reference field on the element's page
									// is the anchor, as mapping picks it.
									Document.Element refElement = refField != null ? GetLastRefElementOnPage(document, textElement.Page, refField) : null;
									int left = textElement.Left;
									int right = textElement.Left + textElement.Width;
									if(refElement != null)
									{
										if(refFieldExt.Alignment == "left")
										{
											left -= refElement.Left;
											right -= refElement.Left;
										}
										else if(refFieldExt.Alignment == "right")
										{
											left -= refElement.Left + refElement.Width;
											right -= refElement.Left + refElement.Width;
										}
										else if (refFieldExt.Alignment == "center")
										{
											left -= refElement.Left + refElement.Width / 2;
											right -= refElement.Left + refElement.Width / 2;
										}
									}
									int center = (left + right) / 2;
									minLeft = Math.Min(minLeft, left);
									maxLeft = Math.Max(maxLeft, left);
									minCenter = Math.Min(minCenter, center);
									maxCenter = Math.Max(maxCenter, center);
									minRight = Math.Min(minRight, right);
									maxRight = Math.Max(maxRight, right);
								}
							}
							if(minLeft != int.MaxValue)//element found
							{
								aligned = true;
								// The edge whose position varies least across samples becomes the
								// alignment, with ties going to right, then left. Example: lefts
								// 100-104 (spread 4) and rights 150-180 (spread 30) give "left".
								if(maxCenter - minCenter < maxLeft - minLeft && 
									maxCenter - minCenter < maxRight - minRight)
									fe.Alignment = "center";
								else if(maxRight - minRight < maxLeft - minLeft)
									fe.Alignment = "right";
								else
									fe.Alignment = "left";
							}
						}
					}
				}
			}
		}
		private void CalculateWeights()
		{
			int done = 0, count = 0;//element fields learned so far and in all, for Progress
			Definition.Field field = this.definition.RootField;
			while((field = field.GetNextField()) != null)
				if(field.Type == Definition.FieldType.Element)
					count++;
			field = this.definition.RootField;
			while((field = field.GetNextField()) != null)
			{
				if(field.Type == Definition.FieldType.Element)//only elements are mapped, hence plain text, links and hyperlinks are not mapped, thus not learned
				{
					if(this.Progress != null)
						this.Progress(field, (double)done++ / count, 0);
					FieldExt fieldExt = new FieldExt(field);
					if(fieldExt.Alignment != String.Empty)//we mapped only elements that was learned before
					{
						Definition.Field refField = null;//reference field
						if(fieldExt.RelativeTo != String.Empty)//relative reference field
							refField = field.Owner.GetField(fieldExt.RelativeTo);

						// Single structures and tables whose reference shares the parent learn
						// from every tagged element. Sequences learn the first element per page
						// and, separately, the gaps between siblings.
						if(field.Parent.Single || (refField != null && refField.Parent == field.Parent))
						{
							//structures or tables/arrays
							CalculateWeightsAll(field);
						}
						else if(!field.Parent.Single && (refField == null || refField.Parent != field.Parent))
						{
							//sequential structures
							CalculateWeightsFirst(field);
							// This must follow CalculateWeightsFirst, which builds the eight-slot
							// lists; only slots 4-7 are filled here.
							CalculateWeightsEx(field);
						}
						else
						{
							throw new NotImplementedException("Invalid field state while learning. Field name: " + field.FullName);
						}
					}
				}
			}
		}
		private void CalculateWeightsAll(Definition.Field field)
		{
			//calculate avg values and boundaries, bases on all inputs
			FieldExt fieldExt = new FieldExt(field);
			WeightSourceParams wsParam = new WeightSourceParams();
			foreach(Document document in this.documents.Values)
			{
				foreach(Document.TextElement textElement in document.GetElements(-1, field.LocalName, null))
				{
					UpdateWeightParamsForSingleElement(field, document, textElement, wsParam);
				}
			}
			fieldExt.References = new ArrayList(new double[]
				{
					(double)wsParam.sumx / (double)wsParam.count,
					(double)wsParam.sumy / (double)wsParam.count,
					(double)wsParam.sumw / (double)wsParam.count,
					(double)wsParam.sumh / (double)wsParam.count,
					0.0d,
					0.0d,
					0.0d,
					0.0d
				});
			//all weight(6) * diff(3) in sum = 1
			double diff = (double)(wsParam.maxx - wsParam.minx + wsParam.maxy - wsParam.miny + wsParam.maxw - wsParam.minw + wsParam.maxh - wsParam.minh);
			// Each weight is (1 - range / diff) / 3. The four ranges add up to diff, so the
			// weights add up to (4 - 1) / 3 = 1. Example: ranges x=10, y=20, w=5, h=5 give diff=40
			// and weights 0.25, 0.167, 0.292, 0.292. The steadier a measure is across samples, the
			// more it counts.
			fieldExt.Weights = new ArrayList(new double[]
				{
					((1.0d - (double)(wsParam.maxx - wsParam.minx) / diff) / 3.0d),
					((1.0d - (double)(wsParam.maxy - wsParam.miny) / diff) / 3.0d),
					((1.0d - (double)(wsParam.maxw - wsParam.minw) / diff) / 3.0d),
					((1.0d - (double)(wsParam.maxh - wsParam.minh) / diff) / 3.0d),
					0.0d,
					0.0d,
					0.0d,
					0.0d
				});
		}

		private void CalculateWeightsFirst(Definition.Field field)
		{
			//calculate avg values and boundaries, based on first inputs
			FieldExt fieldExt = new FieldExt(field);
			WeightSourceParams wsParam = new WeightSourceParams();
			foreach(Document document in this.documents.Values)
			{
				for(int pageNum = 1; pageNum <= document.PageCount; pageNum++)
				{
					List<Document.TextElement> elements = document.GetElements(pageNum, field.LocalName, null);
					if(elements.Count > 0)
					{
						// Only the first element per page is positioned against the reference.
						// Later ones are learned as offsets from their predecessor.
						Document.TextElement textElement = elements[0];
						//first element in page
						UpdateWeightParamsForSingleElement(field, document, textElement, wsParam);
					}
				}
			}
			fieldExt.References = new ArrayList(new double[]
				{
					(double)wsParam.sumx / (double)wsParam.count,
					(double)wsParam.sumy / (double)wsParam.count,
					(double)wsParam.sumw / (double)wsParam.count,
					(double)wsParam.sumh / (double)wsParam.count,
					0.0d,
					0.0d,
					0.0d,
					0.0d
				});
			//all weight(6) * diff(3) in sum = 1
			double diff = (double)(wsParam.maxx - wsParam.minx + wsParam.maxy - wsParam.miny + wsParam.maxw - wsParam.minw + wsParam.maxh - wsParam.minh);
			fieldExt.Weights = new ArrayList(new double[]
				{
					((1.0d - (double)(wsParam.maxx - wsParam.minx) / diff) / 3.0d),
					((1.0d - (double)(wsParam.maxy - wsParam.miny) / diff) / 3.0d),
					((1.0d - (double)(wsParam.maxw - wsParam.minw) / diff) / 3.0d),
					((1.0d - (double)(wsParam.maxh - wsParam.minh) / diff) / 3.0d),
					0.0d,
					0.0d,
					0.0d,
					0.0d
				});
		}

		private void UpdateWeightParamsForSingleElement(Definition.Field field, Document document, Document.TextElement element, WeightSourceParams wsParam)
		{
			FieldExt fieldExt = new FieldExt(field);
			Definition.Field refField = null;//reference field
			FieldExt refFieldExt = null;
			if(fieldExt.RelativeTo != String.Empty)
			{
				refField = field.Owner.GetField(fieldExt.RelativeTo);
				refFieldExt = new FieldExt(refField);
			}
			Document.TextElement refElement = null;
			if(refField != null)
			{
				// The reference is the last one on the element's page, as mapping takes it. Within a
				// sequence whose reference shares the parent, it is looked up in the same group as
				// the element.
				List<Document.TextElement> refElements = document.GetElements(element.Page, refField.LocalName, !field.Parent.Single && field.Parent == refField.Parent ? element.Group : null);
				if(refElements.Count > 0)
					refElement = refElements[refElements.Count-1];
			}
			int left = element.Left;
			if(fieldExt.Alignment == "center")
				left += element.Width / 2;
			else if(fieldExt.Alignment == "right")
				left += element.Width;
			int top = element.Top;
			if(refElement != null)
			{
				if(refFieldExt.Alignment == "left")
					left -= refElement.Left;
				else if(refFieldExt.Alignment == "right")
					left -= refElement.Left + refElement.Width;
				else if(refFieldExt.Alignment == "center")
					left -= refElement.Left + refElement.Width / 2;
				top -= refElement.Top;
			}
			int width = element.Width;
			int height = element.Height;
			wsParam.minx = Math.Min(wsParam.minx, left);
			// The maximum is stored one above the value so every range is at least 1. That keeps
			// diff positive once one element is counted, even when all samples sit at the same
			// spot.
			wsParam.maxx = Math.Max(wsParam.maxx, left + 1);
			wsParam.sumx += left;
			wsParam.miny = Math.Min(wsParam.miny, top);
			wsParam.maxy = Math.Max(wsParam.maxy, top + 1);
			wsParam.sumy += top;
			wsParam.minw = Math.Min(wsParam.minw, width);
			wsParam.maxw = Math.Max(wsParam.maxw, width + 1);
			wsParam.sumw += width;
			wsParam.minh = Math.Min(wsParam.minh, height);
			wsParam.maxh = Math.Max(wsParam.maxh, height + 1);
			wsParam.sumh += height;
			wsParam.count++;
		}

		private void CalculateWeightsEx(Definition.Field field)
		{
			//calculate avg values and boundaries, based on second and next inputs
			FieldExt fieldExt = new FieldExt(field);
			WeightSourceParams wsParam = new WeightSourceParams();
			foreach(Document document in this.documents.Values)
			{
				for(int pageNum = 1; pageNum <= document.PageCount; pageNum++)
				{
					List<Document.TextElement> elements = document.GetElements(pageNum, field.LocalName, null);
					Document.TextElement refElement = null;
					foreach(Document.TextElement element in elements)
					{
						if(refElement == null)
							refElement = element;
						else
						{
							int left = element.Left - refElement.Left;
							int top = element.Top - refElement.Top;
							if(fieldExt.Alignment == "right")
								left += element.Width - refElement.Width;
							else if(fieldExt.Alignment == "center")
								left += element.Width / 2 - refElement.Width / 2;
							int width = element.Width;
							int height = element.Height;
							wsParam.minx = Math.Min(wsParam.minx, left);
							wsParam.maxx = Math.Max(wsParam.maxx, left + 1);
							wsParam.sumx += left;
							wsParam.miny = Math.Min(wsParam.miny, top);
							wsParam.maxy = Math.Max(wsParam.maxy, top + 1);
							wsParam.sumy += top;
							wsParam.minw = Math.Min(wsParam.minw, width);
							wsParam.maxw = Math.Max(wsParam.maxw, width + 1);
							wsParam.sumw += width;
							wsParam.minh = Math.Min(wsParam.minh, height);
							wsParam.maxh = Math.Max(wsParam.maxh, height + 1);
							wsParam.sumh += height;
							wsParam.count++;
							// Each element becomes the anchor for the next, so the learned values
							// describe the step between consecutive siblings.
							refElement = element;
						}
					}
				}
			}
			fieldExt.References[4] = (double)wsParam.sumx / (double)wsParam.count;
			fieldExt.References[5] = (double)wsParam.sumy / (double)wsParam.count;
			fieldExt.References[6] = (double)wsParam.sumw / (double)wsParam.count;
			fieldExt.References[7] = (double)wsParam.sumh / (double)wsParam.count;
			double diff = (double)(wsParam.maxx - wsParam.minx + wsParam.maxy - wsParam.miny + wsParam.maxw - wsParam.minw + wsParam.maxh - wsParam.minh);
			fieldExt.Weights[4] = ((1.0d - (double)(wsParam.maxx - wsParam.minx) / diff) / 3.0d);
			fieldExt.Weights[5] = ((1.0d - (double)(wsParam.maxy - wsParam.miny) / diff) / 3.0d);
			fieldExt.Weights[6] = ((1.0d - (double)(wsParam.maxw - wsParam.minw) / diff) / 3.0d);
			fieldExt.Weights[7] = ((1.0d - (double)(wsParam.maxh - wsParam.minh) / diff) / 3.0d);
		}
		private class WeightSourceParams
		{
			internal int minx = int.MaxValue;
			internal int maxx = int.MinValue;
			internal int sumx = 0;
			internal int miny = int.MaxValue;
			internal int maxy = int.MinValue;
			internal int sumy = 0;
			internal int minw = int.MaxValue;
			internal int maxw = int.MinValue;
			internal int sumw = 0;
			internal int minh = int.MaxValue;
			internal int maxh = int.MinValue;
			internal int sumh = 0;
			internal int count = 0;
		}
		public int GetPlainFieldCount()
		{
			return GetPlainFieldCount(this.definition.RootField);
		}
		private int GetPlainFieldCount(Definition.Field field)
		{
			// Counts leaf Element fields. Fields under a StructureSequence are never counted.
			if(field.Type == Definition.FieldType.Element)
				return 1;
			if(field.Type == Definition.FieldType.StructureSequence)
				return 0;
			int count = 0;
			foreach(Definition.Field cfield in field.ChildFields)
				count += GetPlainFieldCount(cfield);
			return count;
		}
	}
}
