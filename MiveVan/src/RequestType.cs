/*
 * Lists the two request methods a caller can choose: Get and Post.
 */
using UnityEngine;

public enum RequestType
{
	Get,
	Post,
}
