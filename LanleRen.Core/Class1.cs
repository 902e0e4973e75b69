/*
 * Declares an empty public class named Class1 with no members.
 */
namespace LanleRen.Core;

public class Class1
{
}
