using System;

internal sealed class Vector2D
{
	public float X;
	public float Y;
	/**
	 * Constructor
	 */
	public Vector2D()
	{
		X = 0f;
		Y = 0f;
	}
	
	/**
	 * Constructor, sets the x, y variable.
	 */
	public Vector2D(float x, float y)
	{
		X = x;
		Y = y;
	}
	
	/**
	 * Negative operator
	 */
	public static Vector2D operator -(Vector2D vector)
	{
		// Operators always return a new vector and leave operands unchanged; a null operand
		// throws.
		return new Vector2D(-vector.X, -vector.Y);
	}
	
	/**
	 * Minus operator
	 */
	public static Vector2D operator -(Vector2D left, Vector2D right)
	{
		return new Vector2D(left.X - right.X, left.Y - right.Y);
	}
	
	/**
	 * Addition operator
	 */
	public static Vector2D operator +(Vector2D left, Vector2D right)
	{
		return new Vector2D(left.X + right.X, left.Y + right.Y);
	}
	
	/**
	 * Get the squared length of this vector.
	 */
	private float LengthSquared()
	{
		return this.X * this.X + this.Y * this.Y;
	}
	
	/**
	 * Get the length of this vector.
	 */
	private float Length()
	{
		return (float)System.Math.Sqrt(this.LengthSquared());
	}
	
	/**
	 * Normalize this vector.
	 */
	public void Normalize()
	{
		// Changes this instance in place. A zero vector has length 0, so both components become
		// NaN (0/0).
		float length = this.Length();
		this.X = this.X / length;
		this.Y = this.Y / length;
	}
}
