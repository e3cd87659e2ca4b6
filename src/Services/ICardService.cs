/*
 * Declares the asynchronous operations for shaping a form's layout: attaching cards to a form root
 * or a parent card, attaching questions built from a column definition, and reordering, moving and
 * deleting cards and questions. Every method takes a CubeDbContext from the caller.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore.Storage;
using System.Threading.Tasks;

namespace Bio.Core.Services
{
    public interface ICardService
    {
        Task<form_card> AddCardToRootAsync(CubeDbContext context, form_form thisForm, form_card newCard = null);
        Task<form_card> AddCardToParentCardAsync(CubeDbContext context, form_card parentCard, form_card newCard = null);
        Task<form_question> AddQuestionToCardAsync(CubeDbContext context, form_card card, column_definition column);
        Task MoveCardUpAsync(CubeDbContext context, form_card card);
        Task MoveCardDownAsync(CubeDbContext context, form_card card);
        Task MoveQuestionUpAsync(CubeDbContext context, form_question question);
        Task MoveQuestionDownAsync(CubeDbContext context, form_question question);
        Task MoveCardToAnotherContainerAsync(CubeDbContext context, form_card card, form_card newParentCard);
        /// <summary>
        /// Unlike the move above, this move also takes a target form besides the parent card, and
        /// returns a CardMoveResult.
        /// </summary>
        Task<CardMoveResult> CrossMoveCardToAnotherContainerAsync(CubeDbContext context, form_card card, form_form targetForm, form_card targetParentCard);
        /// <summary>
        /// The optional IDbContextTransaction lets a caller pass in a transaction it already holds.
        /// </summary>
        Task DeleteCardAsync(CubeDbContext context, form_card card, IDbContextTransaction transaction = null);
        Task DeleteQuestionAsync(CubeDbContext context, form_question question);
        Task DeleteQuestionWithoutTransactionAsync(CubeDbContext context, form_question question);
    }
}
