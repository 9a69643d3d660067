namespace Genesy.Core.Expression
{
	/// <summary>
	/// An expression with a pair of sub expressions
	/// </summary>
	public abstract class GenesyBinaryExpression : GenesyExpression
	{
		#region MEMBERS
		
		/// <summary>
		/// The left expression.
		/// </summary>
		public GenesyExpression Left;

		public GenesyExpression Right;
		#endregion

		#region METHODS

		/// <summary>
		/// Initialize the element, if required by the element.
		/// </summary>
		public override void Initialize(GenesyElementInitFlags step)
		{
			// Null sides are skipped, and children are initialized before the base.
			if (Left != null)
				Left.Initialize(step);
			if (Right != null)
				Right.Initialize(step);

			base.Initialize(step);
		}

		/// <summary>
		/// Both sides must be non-null here. The result is constant only when both sides are.
		/// </summary>
		public override bool IsCostant()
		{
			return Left.IsCostant() && Right.IsCostant();
		}
		#endregion
	}
}
