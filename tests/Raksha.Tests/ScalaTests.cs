/*
 * Checks the Scala names, type strings and default values that one freshly loaded zoo schema
 * computes for its fields and messages.
 */
using System.Linq;
using raksha;
using Xunit;
using static raksha.Tests.Fixture;

namespace raksha.Tests
{
	public class ScalaTests
	{
		[Fact]
		public void ScalaNamesOfFieldsAndMessages()
		{
			var zoo = Load(NewDir()).GetSchemaByPackage("zoo");
			var animal = Message(zoo, "Animal");
			var root = zoo.GetRootMessage();

			// An enumeration field defaults to its enumeration's defaultValue, Calm.
			var mood = Field(animal, "mood").Scala;
			Assert.Equal("zoo.Mood", mood.scalaType);
			Assert.Equal("zoo.Mood.Calm", mood.DefaultValue);
			Assert.Equal("ENUM", mood.WireFieldType);
			Assert.Equal("zoo.Mood.Mood", mood.SerializerPrefix);

			var weight = Field(animal, "weight").Scala;
			Assert.Equal("1.5f", weight.DefaultValue);
			Assert.Equal("Float", weight.BuilderType);
			Assert.Equal("0", weight.BuilderValue);

			// The Reference field keeper, a Uint32 key of a Keeper row, is named keeperId in Scala
			// and typed Int. It is optional in builders, and its lookup helper names are built
			// from it.
			var keeper = Field(animal, "keeper").Scala;
			Assert.Equal("keeperId", keeper.Name);
			Assert.Equal("Int", keeper.scalaType);
			Assert.Equal("UINT32", keeper.WireFieldType);
			Assert.Equal("Option[Int]", keeper.BuilderType);
			Assert.Equal("None", keeper.TypeDefaultValue);
			Assert.Equal("keeperById", keeper.ReferenceIndexProperty);
			Assert.Equal("Zoo", keeper.ReferenceRoot);
			Assert.Equal("zoo.Keeper", keeper.ReferenceType);
			Assert.Equal("zoo", keeper.ReferenceInstanceRoot);
			Assert.Equal("keeperIdOrThrow", keeper.OrThrowName);
			Assert.Equal("keeperIdOrDefault", keeper.OrDefaultName);

			// A repeated field defaults to Nil and builds into a mutable ListBuffer.
			var tags = Field(root, "tags").Scala;
			Assert.Equal("scala.collection.mutable.ListBuffer[String]", tags.BuilderType);
			Assert.Equal("Nil", tags.DefaultValue);
			Assert.Equal("scala.collection.mutable.ListBuffer.empty[String]", tags.BuilderValue);

			var animals = Field(root, "animals").Scala;
			Assert.True(animals.HasDescriptor);
			Assert.Equal("zoo.IAnimal", animals.scalaType);
			Assert.Equal("StringKeyStringValuePair", Field(animal, "extensions").Scala.scalaType);
			Assert.Equal("DATETIME", Field(animal, "born").Scala.SerializerPrefix);
			Assert.Equal("\"red\"", Field(Message(zoo, "Shape"), "colour").Scala.DefaultValue);

			// Lion shares IAnimal, the interface of its polymorphic base Animal. Keeper is neither
			// a base nor a subtype, and it has no interface.
			var lion = Message(zoo, "Lion").Scala;
			Assert.Equal("IAnimal", animal.Scala.InterfaceName);
			Assert.Equal("IAnimal", lion.InterfaceName);
			Assert.Equal("zoo.IAnimal", lion.InterfaceFullName);
			Assert.True(lion.HasInterface);
			Assert.False(Message(zoo, "Keeper").Scala.HasInterface);
			Assert.Equal("keeper", Message(zoo, "Keeper").Scala.InstanceName);
		}
	}
}
